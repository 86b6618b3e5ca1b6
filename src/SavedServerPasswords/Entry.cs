namespace SavedServerPasswords
{
    // One server that now has a remembered password: the name is shown instead of the raw endpoint.
    internal class Entry
    {
        public string Key;
        public string Name;
        public string Password;
        /// <summary>
        /// Falls back to the key when no name was learned or Edit cleared it.
        /// </summary>
        public string Label { get { return string.IsNullOrEmpty(Name) ? Key : Name; } }
    }
}
