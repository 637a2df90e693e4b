/*
 * Maps PersonalWhitelist to table PersonalWhiteList, keyed by the pair of Email and User
 * references in columns EmailId and UserId instead of one generated column.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.Personal.Model
{
  public class PersonalWhitelistMap : ClassMap<PersonalWhitelist>
  {
    public PersonalWhitelistMap()
    {
      Table("PersonalWhiteList");
      CompositeId(x => x.Id)
        .KeyReference(x => x.EmailId, "EmailId")
        .KeyReference(x => x.UserId, "UserId");
    }
  }
}
