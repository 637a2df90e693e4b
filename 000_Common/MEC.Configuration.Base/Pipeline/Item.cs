using System.Collections;
using LANDETRO.ML.MiddleMan;

namespace MEC
{
    /// <summary>A mail item of the pipeline: its properties (names of ItemSchema), as a queue message carries them.</summary>
    public class Item
    {
        private readonly Hashtable _properties = new Hashtable();
        private readonly ItemState _state = new ItemState();

        public Item()
        {
        }

        public Item(IMiddleManPropertyBagEnum propertyBag)
        {
            string name;
            object value;
            propertyBag.Reset();
            while (propertyBag.Next(out name, out value))
                _properties[name] = value;
        }

        public Hashtable Properties
        {
            get { return _properties; }
        }

        /// <summary>The state the plugins leave on the item (ItemStateSchema).</summary>
        public ItemState State
        {
            get { return _state; }
        }
    }
}
