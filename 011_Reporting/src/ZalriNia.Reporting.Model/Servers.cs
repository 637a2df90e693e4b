using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    public class Servers
    {
        private int _id;
        private string _servername;

        /// <summary>
        /// Gets or sets ID
        /// </summary>
        public virtual int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Gets or sets machine
        /// </summary>
        public virtual string ServerName
        {
            get { return _servername; }
            set { _servername = value; }
        }

        /// <summary>
        /// Gets Hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // The hash follows Id, so changing Id while the object sits in a hash-based collection
            // makes it unfindable there.
            return this.Id;
        }
    }
}
