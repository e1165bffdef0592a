#pragma warning disable 1591

namespace Fenrilin.Maui {
	
	
	/// <summary>
	/// Class containing all references to resources in the
	/// Resources folder (Android-specific).
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.3.99.85")]
	public partial class Resource {
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
