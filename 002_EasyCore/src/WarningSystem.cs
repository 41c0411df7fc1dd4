/*
 * Holds two plain warning records. A slot carries text, category, ID and timeout, and counts as
 * Empty only when its category is UNKNOWN_CATEGORY and its ID is -1. A dismissal ignores one
 * category and ID until IgnoreUntil.
 */
namespace EasyCore
{
    struct WarningSlot
    {
        public string WarningText;
        public WarningCategory CategoryID;
        public int ID;
        public int Timeout;

        public bool Empty
        {
            get { return CategoryID == WarningCategory.UNKNOWN_CATEGORY && ID == -1; }
        }
    }

    struct WarningEntryDismissal
    {
        public WarningEntryDismissal(WarningCategory categoryID, int id, int ignoreUntil)
        {
            CategoryID = categoryID;
            ID = id;
            IgnoreUntil = ignoreUntil;
        }

        public WarningCategory CategoryID;
        public int ID;
        public int IgnoreUntil;
    }
}
