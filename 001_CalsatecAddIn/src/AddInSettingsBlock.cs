/*
 * Declares an add-in settings type, marked with SettingsClass, that holds no members.
 */
using Calsatec.Windows.Settings;

namespace Calsatec.AddIn
{
	[SettingsClass]
	public class AddInSettingsBlock
	{
		public AddInSettingsBlock()
		{
		}
	}
}
