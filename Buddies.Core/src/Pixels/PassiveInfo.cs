/*
 * PassiveInfo holds a passive's key, label and description, each set once by its constructor.
 */
namespace Buddies.Core.Pixels
{
    /// <summary>Key, label and description of a passive.</summary>
    public sealed class PassiveInfo
    {
        public string Key;
        public string Label;
        public string Desc;

        public PassiveInfo(string key, string label, string desc)
        {
            Key = key;
            Label = label;
            Desc = desc;
        }
    }
}
