using System.Collections.Generic;

namespace EntryLib
{
    /// <summary>
    /// The pages of one peripheral, each with its memory rules. Entries and rules are structs, so a
    /// change is written back by key.
    /// </summary>
    internal class PageCache
    {
        public struct Rule
        {
            public uint Start;

            public uint Length;

            /// <summary>
            /// Where the rule's bytes start in the file.
            /// </summary>
            public uint Offset;

            /// <summary>
            /// Moves the rule's bytes further into the file; the helpers set it for the image kind.
            /// </summary>
            public uint Limit;

            public bool Enabled;
        }

        public struct Entry
        {
            public string Name;

            public string Source;

            /// <summary>
            /// Listed for the user to choose.
            /// </summary>
            public bool Listed;

            /// <summary>
            /// Chosen: its enabled rules are read or written.
            /// </summary>
            public bool Included;

            public Dictionary<string, Rule> rules;

            public string Key;

            public string Target;
        }

        private readonly Dictionary<string, Entry> pages = new Dictionary<string, Entry>();

        public Dictionary<string, Entry> Pages()
        {
            return pages;
        }

        public void AddPage(string name, string source, bool listed, bool included, string dataByteText)
        {
            pages[name] = new Entry { Name = name, Source = source, Listed = listed, Included = included, rules = new Dictionary<string, Rule>() };
        }

        public bool AddRule(string page, string name, uint start, uint length, uint offset, bool aligned, bool strict)
        {
            if (!pages.ContainsKey(page) || pages[page].rules.ContainsKey(name))
            {
                return false;
            }
            pages[page].rules[name] = new Rule { Start = start, Length = length, Offset = offset, Enabled = true };
            return true;
        }

        /// <summary>
        /// Puts every enabled rule of every included page into one allocator, which throws on
        /// conflicting ranges, and returns the included pages with their key and target set to the
        /// file.
        /// </summary>
        public void CollectPages(string path, out RangeAllocation.RangeAllocator ranges, out List<Entry> entries)
        {
            ranges = new RangeAllocation.RangeAllocator();
            entries = new List<Entry>();
            foreach (Entry page in pages.Values)
            {
                if (!page.Included)
                {
                    continue;
                }
                foreach (Rule rule in page.rules.Values)
                {
                    if (rule.Enabled)
                    {
                        ranges.AllocateRange(rule.Start, rule.Length, rule.Offset + rule.Limit, false);
                    }
                }
                Entry entry = page;
                entry.Key = path;
                entry.Target = path;
                entries.Add(entry);
            }
        }
    }
}
