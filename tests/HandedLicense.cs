/*
 * A test double for ILicense: each test sets the flags and the evaluation period directly, so a
 * DTM can be given any licence state. Module checks pass only for the one prog id held in
 * LicensedModule.
 */
using LicenseProviderInterop;

namespace CyleNor.Tests
{
	/// <summary>The licence a DTM author hands to the DTM; each test sets what it holds.</summary>
	internal class HandedLicense : ILicense
	{
		public bool IsLicensed { get; set; }
		public bool TestLicense { get; set; }
		public bool DefaultLicense { get; set; }
		public bool OnlineLicense { get; set; }
		public bool DemoLicense { get; set; }
		public int EvaluationPeriod { get; set; }
		public bool SaveAllowed { get; set; }
		public bool PrintAllowed { get; set; }
		public bool OnlineAllowed { get; set; }
		public string LicensedModule;

		public HandedLicense()
		{
			// The default evaluation period is -1. The tests that want an evaluation licence set
			// 5, for time left, or 0, for expired.
			EvaluationPeriod = -1;
		}

		public bool IsModuleLicensed(string strModuleProgId, string strModuleVersion)
		{
			// The version is ignored. Because the comparison is string equality, a null
			// LicensedModule matches only a null prog id.
			return strModuleProgId == LicensedModule;
		}

		public bool IsModuleLicensed(enumModuleOperations enModuleOperation, string strModuleProgId, string strModuleVersion)
		{
			return strModuleProgId == LicensedModule;
		}
	}
}
