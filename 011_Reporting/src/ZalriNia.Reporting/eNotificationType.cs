using FluentNHibernate.Cfg.Db;
using MEC.NotificationServices;

namespace ZalriNia.Reporting
{
	/// <summary>
	/// The database size level that picks which notification is sent.
	/// </summary>
	public enum eNotificationType
	{
		NoNotification,
		OneGbNotification,
		OnePointSevenGbNotification
	}
}
