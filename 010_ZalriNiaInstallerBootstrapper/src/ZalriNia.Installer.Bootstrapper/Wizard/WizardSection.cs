/*
 * Named group of pane types for the wizard's section list. DisplayText translates Id under the
 * WizardPane section of the current localization dictionary and falls back to the raw Id when the
 * translation is null or empty.
 */
using System;
using System.Collections.Generic;
using ZalriNia.Utilities.WPF.Localization;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class WizardSection
	{
		public string Id { get; set; }
		public List<Type> Panes { get; set; }

		public string DisplayText
		{
			get
			{
				ILocalizationDictionary dictionary = LocalizationCore.GetCurrentDictionary();
				string translation = dictionary.Translate("WizardPane", Id);
				if (!String.IsNullOrEmpty(translation))
				{
					return translation;
				}

				return Id;
			}
		}
	}
}
