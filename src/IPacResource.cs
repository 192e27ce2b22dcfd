namespace CyleNor
{
	/// <summary>Lets a DTM set the resource manager that PacResource forwards its lookups to.</summary>
	public interface IPacResource
	{
		bool SetResourceManager(ICompResource pCompResource);
	}

	/// <summary>A value of the generic data types that ObjectChanged reports.</summary>
	public class CWGenericDataType
	{
	}
}
