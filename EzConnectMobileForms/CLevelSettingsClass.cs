/*
 * A plain list of SettingItem entries that adds no members of its own.
 */
using System.Collections.Generic;

namespace EzConnectMobileForms
{
	public class CLevelSettingsClass : List<SettingItem>
	{
		public CLevelSettingsClass()
		{
		}
    }
}
