/*
 * Holds one selectable phone's identifier together with its display name.
 */
namespace Evrinor {
    internal sealed class PhoneChoice {
        public string Id;
        public string Name;
        /// <summary>
        /// Display text is Name alone, without the Id.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
