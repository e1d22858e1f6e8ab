#pragma warning disable 1591

namespace VistaDB.Build {
	
	
	/// <summary>
	/// The Version class.
	/// </summary>
	public sealed class Version {
		
		// This must always be equal to the development build version!!!
		internal const string DevelopmentBuild = "3.4.0.63";
		
		// This must be equal to the release version, and may be equal to the staging version if the staging build is being released.
		public const string RegularBuild = "3.4.1.63";
	}
}
