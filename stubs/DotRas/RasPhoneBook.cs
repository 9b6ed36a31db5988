/*
 * Stand-in for the Windows RAS library (DotRas): phone books kept in memory for the life of the
 * process, by path, so every RasPhoneBook opened on a path sees the entries stored there. An opened
 * phone book holds copies; Entries.Add, Entries.RemoveAt and RasEntry.Update write to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotRas.Design;

namespace DotRas
{
    public enum RasPhoneBookType
    {
        User
    }

    public sealed class RasPhoneBook : IDisposable
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, List<RasEntry>> Store = new Dictionary<string, List<RasEntry>>();

        internal string Path { get; private set; }

        public RasEntryCollection Entries { get; private set; }

        /// <summary>
        /// The phone book type is ignored in this stub, so the per-user path always comes back,
        /// while DotRas gives the all-users path for that type.
        /// </summary>
        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        /// <summary>
        /// Nothing is read from disk in this stub, so a path never stored to opens as an empty
        /// phone book, while DotRas reads the file at that path.
        /// </summary>
        public void Open(string phoneBookPath)
        {
            Path = phoneBookPath;
            lock (Sync)
            {
                Entries = new RasEntryCollection(this, Stored(phoneBookPath).Select(e => e.Copy(this)));
            }
        }

        // Callers hold Sync.
        internal static List<RasEntry> Stored(string phoneBookPath)
        {
            if (!Store.TryGetValue(phoneBookPath, out var entries))
            {
                Store[phoneBookPath] = entries = new List<RasEntry>();
            }

            return entries;
        }

        public void Dispose()
        {
        }
    }
}

namespace DotRas.Design
{
    public sealed class RasEntryCollection
    {
        private readonly RasPhoneBook _owner;
        private readonly List<RasEntry> _items;

        internal RasEntryCollection(RasPhoneBook owner, IEnumerable<RasEntry> items)
        {
            _owner = owner;
            _items = items.ToList();
        }

        public int Count => _items.Count;

        public RasEntry this[int index] => _items[index];

        public RasEntry this[string name] => _items.First(e => e.Name == name);

        public bool Contains(string name) => _items.Any(e => e.Name == name);

        public void Add(RasEntry item)
        {
            item.Owner = _owner;
            item.Update();
            _items.Add(item);
        }

        public void RemoveAt(int index)
        {
            var name = _items[index].Name;
            lock (RasPhoneBook.Sync)
            {
                RasPhoneBook.Stored(_owner.Path).RemoveAll(e => e.Name == name);
            }

            _items.RemoveAt(index);
        }
    }
}
