/*
 * Maps Autoupdate onto table tb_autoupdate with Fluent NHibernate. The table has a unique id plus
 * proxy settings. The proxy server, user name and password columns may be null, but the port and
 * both enabled flags may not.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.ControlLists.GeneralSettings.Settings.Model
{
	using Autoupdate = MEC.Configuration.Base.GeneralSettings.Autoupdate;

	public class AutoupdateMap : ClassMap<Autoupdate>
	{
		public AutoupdateMap()
		{
			Table("tb_autoupdate");

			// GeneratedBy.Assigned means NHibernate generates no key, so the caller must set ID
			// before saving.
			Id( x => x.ID )
					.Column("id")
					.Unique()
					.Not.Nullable()
					.GeneratedBy.Assigned();

			Map( x => x.ProxyServer )
					.Column("proxyserver")
					.Nullable();

			Map( x => x.ProxyPort)
					.Column("proxyport")
					.Not.Nullable();

			Map( x => x.ProxyUsername )
					.Column("proxyuser")
					.Nullable();

			Map( x => x.ProxyPassword )
					.Column("proxypw")
					.Nullable();

			Map( x => x.IsProxyEnabled )
					.Column("proxyenabled")
					.Not.Nullable();

			Map( x => x.IsProxyAuthenticationEnabled )
					.Column("proxyauthenabled")
					.Not.Nullable();
		}
	}
}
