/*
 * Folds the progress of several counted tasks into one percentage before passing it on to Events,
 * which must be assigned before OnProgress or RemoveAllTasks is called. With no tasks counted,
 * reports pass through unchanged.
 */
namespace CyleNor
{
	/// <summary>
	/// Summary description for ProgressManager.
	/// </summary>
	public class ProgressManager
	{
		private volatile uint            _NumberOfTasks = 0;
		private volatile uint            _FinishedTasks = 0;
		private          PacEvents       _Events        = null;    //reference

		public ProgressManager()
		{
			this._NumberOfTasks   = 0;
			this._FinishedTasks   = 0;
            this._Events          = null;
		}


		/// <summary>
		/// A report with bShow false and at least 100 percent counts one task as finished. The sums
		/// use integer division: with 3 tasks, one finished and 50 percent, the result is 33*1 +
		/// 50/3 = 49. After the last task finishes, the counters reset and 0 with bShow false is
		/// sent.
		/// </summary>
		public bool OnProgress( string  strLabel, 
			                    short   iPercent, 
			                    bool    bShow )
		{
			short iCalculatedPercent = iPercent;
            bool bCalcShow = bShow;

			if (this._NumberOfTasks > 0)
			{
				if (bShow == false && iPercent >= 100)
				{
                    this._FinishedTasks++;
                    iCalculatedPercent = (short)((100 / _NumberOfTasks) * _FinishedTasks);
				}
				else
				{
					iCalculatedPercent = (short)((100 / _NumberOfTasks) * _FinishedTasks +
                                                 iPercent / _NumberOfTasks);
				}

				if (this._FinishedTasks < this._NumberOfTasks)
				{
					bCalcShow = true;
				}
				else
				{
                    this._NumberOfTasks    = 0;
                    this._FinishedTasks    = 0;
					bCalcShow              = false;
					iCalculatedPercent     = 0;
				}
			}
			return Events.OnProgress( strLabel, iCalculatedPercent, bCalcShow );
		}

		public void AddTask()
		{
			this._NumberOfTasks ++;
		}

		public void RemoveAllTasks()
		{
			this.Events.OnProgress( "", 0, false);
			this._NumberOfTasks = 0;
			this._FinishedTasks = 0;
		}

		internal PacEvents Events
		{
			get
			{
                return this._Events;
			}
			set
			{	
                this._Events = value;
			}
		}
	}
}
