/*
 * Holds one named setting value along with the Instance it was created for; the constructor sets
 * all three, and read-only properties expose them.
 */
using System.ComponentModel;

namespace Bridevel.Data{
	/// <summary>
	/// Hides the class from IDE completion lists, though code can still use it.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Setting{
		private Instance instance;
		private string settingName;
		private string settingValue;
		public Setting(Instance instance, string settingName, string settingValue){
			this.instance = instance;
			this.settingName = settingName; this.settingValue = settingValue;
		}
		public string Name{
			get{return(settingName);}
		}
		public string Value{
			get{return(settingValue);}
		}
		public Instance Instance{
			get{return(instance);}
		}
	}
}
