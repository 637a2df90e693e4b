/*
 * Flags that classify panes by role and by the sequence they belong to.
 */
using System;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    [Flags]
    public enum PaneType
    {
        Normal             = 0x0001,
		/// <summary>
		/// 0x2002 is TerminatorPane (0x2000) plus the bit 0x0002, so a SetupComplete pane also
		/// tests positive as a terminator.
		/// </summary>
		SetupComplete	   = 0x2002,
        FirstPane          = 0x1000,
        TerminatorPane     = FirstPane*2,
        Progress           = 0x0100,
        SetupConfirmation  = 0x0200,

		/// <summary>
		/// Mask for the sequence bits. MaintenanceSequence (0x30000) sets both the Install and
		/// Uninstall bits, so compare the masked value for equality rather than testing single
		/// flags.
		/// </summary>
		SequenceSpecifier = 0xF0000,
	    InstallSequence = 0x10000,
	    UninstallSequence = 0x20000,
		MaintenanceSequence = 0x30000
    }
}
