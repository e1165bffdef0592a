#pragma warning disable 1591

namespace Fenrilin.Maui {
	
	
	/// <summary>
	///  This should be a partial class
	/// </summary>
	public partial class Resource {
		
			/// <summary>
			///  This should be a partial class
			///  Style resources
			/// </summary>
			public partial class Style {
				static Style() {
					global::Android.Runtime.ResourceIdManager.UpdateIdValues();
				}
				
				private Style() {
				}
			}
	}
}
#pragma warning restore 1591
