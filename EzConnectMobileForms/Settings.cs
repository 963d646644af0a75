/*
 * Stores setting items keyed by their id. AddSetting inserts or replaces an item, a lookup returns
 * null for an absent id, and SettingsList builds a new list from the stored items on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace EzConnectMobileForms
{
	public class Settings
	{
		protected internal Dictionary<SettingIdEnum, SettingItem> _dictionary = new Dictionary<SettingIdEnum, SettingItem>();
		/// <summary>
		/// Each read copies the values into a new list, so changes to that list do not change the
		/// store.
		/// </summary>
		public List<SettingItem> SettingsList { get {  return _dictionary.Select(s => s.Value).ToList(); }}

		public SettingItem GetSettingByRegisterEnum(SettingIdEnum register)
		{
			if (!_dictionary.ContainsKey(register))
			{
				return null;
			}

			return _dictionary[register];
		}

		/// <summary>
		/// An item whose id is already stored replaces the earlier one, so each id keeps only its
		/// last item.
		/// </summary>
		public void AddSetting(SettingItem settingItem)
		{
			if (_dictionary.ContainsKey(settingItem.SettingId))
			{
				_dictionary[settingItem.SettingId] = settingItem;
			}
			else
			{
				_dictionary.Add(settingItem.SettingId, settingItem);
			}
		}
	}

}
