using System.Collections.Generic;

namespace MEC
{
    /// <summary>The state the pipeline's plugins leave on an item, by name (ItemStateSchema); an unset state is empty.</summary>
    public class ItemState
    {
        private readonly Dictionary<string, string> _states = new Dictionary<string, string>();

        public string GetState(string id)
        {
            string state;
            return _states.TryGetValue(id, out state) ? state : string.Empty;
        }

        public void SetState(string id, string state)
        {
            _states[id] = state;
        }
    }

    /// <summary>The names of an item's states.</summary>
    public static class ItemStateSchema
    {
        // The actions taken on the item, comma-separated ("Quarantined", "Deleted").
        public const string ID_ACTION = "Action";
    }
}
