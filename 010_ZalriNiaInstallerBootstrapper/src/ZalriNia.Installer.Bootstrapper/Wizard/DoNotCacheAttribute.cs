/*
 * Marks a pane type that WizardController.LoadPane does not push onto its back-navigation stack
 * when it leaves that pane.
 */
using System;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class DoNotCacheAttribute : Attribute
	{
	}
}
