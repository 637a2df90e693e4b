/*
 * Maps PersonalBlacklist to table PersonalBlackList, keyed by the pair of Email and User
 * references in columns EmailId and UserId instead of one generated column.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.Personal.Model
{
  public class PersonalBlacklistMap : ClassMap<PersonalBlacklist>
  {
    public PersonalBlacklistMap()
    {
      Table("PersonalBlackList");
      CompositeId(x => x.Id)
        .KeyReference(x => x.EmailId, "EmailId")
        .KeyReference(x => x.UserId, "UserId");
    }
  }
}
