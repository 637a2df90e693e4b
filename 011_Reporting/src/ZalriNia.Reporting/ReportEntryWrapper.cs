/*
 * Pairs a report entry built for transfer with the processed email row it came from. It also
 * collects the email user, malware and spam rows read for that entry, so exactly those rows can be
 * deleted later.
 */
using System.Collections.Generic;
using MEC.Configuration.Base;
using ZalriNia.Reporting.Model;

namespace ZalriNia.Reporting
{
	public class ReportEntryWrapper
	{
		public ReportEntry ReportEntry
		{ get; set; }
		public ProcessedEmail ProcessedEmail
		{ get; set; }

		public List<EmailUser> EmailUsers
		{ get; private set; }

		public List<MalwareEmail> MalwareEmails
		{ get; private set; }

		public List<SpamEmail> SpamEmails
		{ get; private set; }

		public ReportEntryWrapper(ReportEntry re, ProcessedEmail pe)
		{
			ReportEntry = re;
			ProcessedEmail = pe;

			EmailUsers = new List<EmailUser>();
			MalwareEmails = new List<MalwareEmail>();
			SpamEmails = new List<SpamEmail>();
		}

	}
}
