/*
 * Maps GeneralSettingsSync onto tb_general, the table CGenSet_DBHandler reads and writes. It has a
 * caller-assigned id, and AdministratorEmail and Serial are stored in the non-null manageremail
 * and serial columns.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.ControlLists.GeneralSettings.Settings.Model
{
	public class GeneralSettingsMap : ClassMap<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync>
	{
		public GeneralSettingsMap()
		{
			Table("tb_general");

			Id( x => x.ID )
					.Column("id")
					.Unique()
					.Not.Nullable()
					.GeneratedBy.Assigned();

			Map( x => x.AdministratorEmail )
					.Column("manageremail")
					.Not.Nullable();

			Map( x => x.Serial)
					.Column("serial")
					.Not.Nullable();
		}
	}
}
