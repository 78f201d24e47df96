// Stand-in for the EWS Managed API client (Microsoft.Exchange.WebServices.Data) together with the
// Exchange server behind it: an ExchangeService holds one mailbox in memory, and the client calls
// that the library makes work on that mailbox. Only the members the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Keeps one mailbox in memory behind ExchangeService: well-known folders under a root folder,
    /// items held in their folder's list, and a numbered change log that SyncFolderItems reads back
    /// as creates, updates and deletes newer than the given sync state.
    /// </summary>
    public enum WellKnownFolderName { MsgFolderRoot, Inbox, Drafts, SentItems, DeletedItems, Calendar, Contacts, Tasks, Notes, Journal }
    public enum ServiceResult { Success, Warning, Error }
    public enum ChangeType { Create, Update, Delete, ReadFlagChange }
    public enum SyncFolderItemsScope { NormalItems }
    public enum ConflictResolutionMode { AutoResolve }
    public enum DeleteMode { MoveToDeletedItems }

    public class Mailbox
    {
        /// <summary>
        /// The address is ignored here, while the library's Mailbox keeps it as its Address.
        /// </summary>
        public Mailbox(string address) { }
    }

    public class ServiceId
    {
        public string UniqueId { get; internal set; }
        public override string ToString() { return UniqueId; }
    }

    public class ItemId : ServiceId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
    }

    public class FolderId : ServiceId
    {
        internal FolderId(string uniqueId) { UniqueId = uniqueId; }
        // The service has one mailbox, so the one named needs no lookup.
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) { FolderName = folderName; }
        public WellKnownFolderName? FolderName { get; private set; }
        public static implicit operator FolderId(WellKnownFolderName folderName) { return new FolderId(folderName, null); }
        public override string ToString() { return FolderName.HasValue ? FolderName.ToString() : UniqueId; }
    }

    public class ItemView
    {
        public ItemView(int pageSize) : this(pageSize, 0) { }
        public ItemView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        internal int PageSize;
        public int Offset { get; set; }
    }

    public class FolderView
    {
        /// <summary>
        /// The page size is dropped here, so FindFolders returns every child folder, whereas the
        /// library's view limits how many folders come back.
        /// </summary>
        public FolderView(int pageSize) { }
    }

    public class FindItemsResults<T> : IEnumerable<T>
    {
        internal FindItemsResults(Collection<T> items, int totalCount, bool moreAvailable) { Items = items; TotalCount = totalCount; MoreAvailable = moreAvailable; }
        public Collection<T> Items { get; private set; }
        public int TotalCount { get; private set; }
        public bool MoreAvailable { get; private set; }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(IEnumerable<Folder> folders) { Folders = new Collection<Folder>(folders.ToList()); }
        public Collection<Folder> Folders { get; private set; }
        public IEnumerator<Folder> GetEnumerator() { return Folders.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class GetItemResponse
    {
        internal GetItemResponse(Item item) { Item = item; }
        public Item Item { get; private set; }
    }

    public class ServiceResponseCollection<T> : IEnumerable<T>
    {
        internal List<T> Responses = new List<T>();
        public ServiceResult OverallResult { get; internal set; }
        public IEnumerator<T> GetEnumerator() { return Responses.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ItemChange
    {
        public ChangeType ChangeType { get; internal set; }
        public Item Item { get; internal set; }
    }

    public class ChangeCollection<T> : IEnumerable<T>
    {
        internal List<T> Changes = new List<T>();
        public int Count { get { return Changes.Count; } }
        public string SyncState { get; internal set; }
        public IEnumerator<T> GetEnumerator() { return Changes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Folder
    {
        internal ExchangeService Service;
        internal List<Folder> Children = new List<Folder>();
        internal List<Item> Items = new List<Item>();

        public Folder(ExchangeService service) { Service = service; }
        public FolderId Id { get; internal set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }
        public int ChildFolderCount { get { return Children.Count; } }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            Folder folder = service.FindFolder(id);
            if (folder == null)
                throw new ServiceResponseException("The specified folder could not be found in the store.");
            return folder;
        }

        /// <summary>
        /// Does nothing in this stub; the library's Load fetches the folder's properties from the
        /// server again.
        /// </summary>
        public void Load() { }

        public void Save(FolderId parentFolderId)
        {
            if (Id != null)
                throw new InvalidOperationException("This folder is already saved.");
            Folder parent = Bind(Service, parentFolderId);
            Id = new FolderId(Service.NewId());
            parent.Children.Add(this);
        }

        // Fresh Folder objects on each call, as the server sends them; they share the stored children and items.
        public FindFoldersResults FindFolders(FolderView view) { return new FindFoldersResults(Children.Select(f => (Folder)f.MemberwiseClone())); }

        public FindItemsResults<Item> FindItems(ItemView view)
        {
            List<Item> page = Items.Skip(view.Offset).Take(view.PageSize).Select(i => i.Copy()).ToList();
            return new FindItemsResults<Item>(new Collection<Item>(page), Items.Count, view.Offset + page.Count < Items.Count);
        }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }

    public class ExchangeService
    {
        // One entry for every store, update, move or removal: (number, folder, item id, kind).
        private class Change
        {
            public long Number;
            public Folder Folder;
            public string ItemId;
            public bool Stored;
            public bool Removed;
        }

        private long idCounter;
        private long changeCounter;
        private readonly byte[] mailboxKey = Guid.NewGuid().ToByteArray();
        private readonly Dictionary<WellKnownFolderName, Folder> wellKnown = new Dictionary<WellKnownFolderName, Folder>();
        private readonly Dictionary<string, Folder> itemFolder = new Dictionary<string, Folder>();
        private readonly List<Change> changes = new List<Change>();
        // Occurrence id -> (master id, index from 1), and back.
        private readonly Dictionary<string, KeyValuePair<string, int>> occurrences = new Dictionary<string, KeyValuePair<string, int>>();
        private readonly Dictionary<string, string> occurrenceIds = new Dictionary<string, string>();

        public ExchangeService()
        {
            Folder root = new Folder(this) { DisplayName = "Top of Information Store", Id = new FolderId(NewId()) };
            wellKnown[WellKnownFolderName.MsgFolderRoot] = root;
            AddStandard(WellKnownFolderName.Inbox, "Inbox", "IPF.Note");
            AddStandard(WellKnownFolderName.Drafts, "Drafts", "IPF.Note");
            AddStandard(WellKnownFolderName.SentItems, "Sent Items", "IPF.Note");
            AddStandard(WellKnownFolderName.DeletedItems, "Deleted Items", "IPF.Note");
            AddStandard(WellKnownFolderName.Calendar, "Calendar", "IPF.Appointment");
            AddStandard(WellKnownFolderName.Contacts, "Contacts", "IPF.Contact");
            AddStandard(WellKnownFolderName.Tasks, "Tasks", "IPF.Task");
            AddStandard(WellKnownFolderName.Notes, "Notes", "IPF.StickyNote");
            AddStandard(WellKnownFolderName.Journal, "Journal", "IPF.Journal");
        }

        private void AddStandard(WellKnownFolderName name, string displayName, string folderClass)
        {
            Folder folder = new Folder(this) { DisplayName = displayName, FolderClass = folderClass };
            folder.Save(WellKnownFolderName.MsgFolderRoot);
            wellKnown[name] = folder;
        }

        // A unique id in the manner of Exchange's: base64 over 144 characters long, the counter last.
        internal string NewId()
        {
            byte[] bytes = new byte[114];
            for (int i = 0; i < 106; i++)
                bytes[i] = mailboxKey[i % mailboxKey.Length];
            BitConverter.GetBytes(++idCounter).CopyTo(bytes, 106);
            Array.Reverse(bytes, 106, 8);
            return Convert.ToBase64String(bytes);
        }

        internal Folder FindFolder(FolderId id)
        {
            if (id == null)
                return null;
            if (id.FolderName.HasValue)
                return wellKnown[id.FolderName.Value];
            Folder root = wellKnown[WellKnownFolderName.MsgFolderRoot];
            return new[] { root }.Concat(Descendants(root)).FirstOrDefault(f => f.Id.UniqueId == id.UniqueId);
        }

        private static IEnumerable<Folder> Descendants(Folder folder)
        {
            return folder.Children.Concat(folder.Children.SelectMany(Descendants));
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            return Folder.Bind(this, parentFolderId).FindFolders(view);
        }

        public ServiceResponseCollection<GetItemResponse> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet)
        {
            ServiceResponseCollection<GetItemResponse> result = new ServiceResponseCollection<GetItemResponse>();
            foreach (ItemId id in itemIds)
            {
                Item stored = StoredItem(id);
                result.Responses.Add(new GetItemResponse(stored == null ? null : stored.Copy()));
                if (stored == null)
                    result.OverallResult = ServiceResult.Error;
            }
            return result;
        }

        /// <summary>
        /// The property set, ignored item ids and scope go unused here, while the library leaves
        /// out changes to the listed items; the sync state is a decimal change number, not the
        /// server's opaque string, so a null or empty state starts from the first change.
        /// </summary>
        public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
        {
            Folder folder = Folder.Bind(this, syncFolderId);
            long state = string.IsNullOrEmpty(syncState) ? 0 : Convert.ToInt64(syncState);
            ChangeCollection<ItemChange> result = new ChangeCollection<ItemChange> { SyncState = syncState };
            var latest = changes.Where(c => c.Folder == folder && c.Number > state).GroupBy(c => c.ItemId)
                .Select(g => g.OrderBy(c => c.Number).ToList()).OrderBy(g => g.Last().Number).Take(maxChangesReturned);
            foreach (List<Change> itemChanges in latest)
            {
                Change last = itemChanges.Last();
                ItemChange change = new ItemChange { ChangeType = ChangeType.Delete };
                if (!last.Removed)
                {
                    change.ChangeType = itemChanges.Any(c => c.Stored) ? ChangeType.Create : ChangeType.Update;
                    change.Item = StoredItem(new ItemId(last.ItemId)).Copy();
                }
                if (!(last.Removed && itemChanges.Any(c => c.Stored)))
                    result.Changes.Add(change);
                result.SyncState = last.Number.ToString();
            }
            return result;
        }

        private void Log(Folder folder, string itemId, bool stored, bool removed)
        {
            changes.Add(new Change { Number = ++changeCounter, Folder = folder, ItemId = itemId, Stored = stored, Removed = removed });
        }

        internal Item StoredItem(ItemId id)
        {
            Folder folder;
            if (id == null || id.UniqueId == null || !itemFolder.TryGetValue(id.UniqueId, out folder))
                return null;
            return folder.Items.First(i => i.Id.UniqueId == id.UniqueId);
        }

        internal void Store(Item item, FolderId folderId)
        {
            Folder folder = Folder.Bind(this, folderId);
            item.Id = new ItemId(NewId());
            item.LastModifiedTime = DateTime.Now;
            folder.Items.Add(Item.AsKind(item));
            itemFolder[item.Id.UniqueId] = folder;
            Log(folder, item.Id.UniqueId, true, false);
        }

        internal void Replace(Item item)
        {
            Item stored = StoredItem(item.Id);
            if (stored == null)
                throw new ServiceResponseException("The specified object was not found in the store.");
            Folder folder = itemFolder[item.Id.UniqueId];
            item.LastModifiedTime = DateTime.Now;
            folder.Items[folder.Items.IndexOf(stored)] = Item.AsKind(item);
            Log(folder, item.Id.UniqueId, false, false);
        }

        internal void Move(ItemId id, WellKnownFolderName target)
        {
            Item stored = StoredItem(id);
            if (stored == null)
                throw new ServiceResponseException("The specified object was not found in the store.");
            Folder from = itemFolder[id.UniqueId];
            Folder to = wellKnown[target];
            from.Items.Remove(stored);
            Log(from, id.UniqueId, false, true);
            to.Items.Add(stored);
            itemFolder[id.UniqueId] = to;
            Log(to, id.UniqueId, true, false);
        }

        // The id of the n-th occurrence of a series, made once and kept.
        internal string OccurrenceId(string masterId, int index)
        {
            string key = masterId + "#" + index;
            string id;
            if (!occurrenceIds.TryGetValue(key, out id))
            {
                id = NewId();
                occurrenceIds[key] = id;
                occurrences[id] = new KeyValuePair<string, int>(masterId, index);
            }
            return id;
        }

        internal bool IsOccurrence(ItemId id, out string masterId, out int index)
        {
            KeyValuePair<string, int> entry = default(KeyValuePair<string, int>);
            bool found = id != null && id.UniqueId != null && occurrences.TryGetValue(id.UniqueId, out entry);
            masterId = found ? entry.Key : null;
            index = found ? entry.Value : 0;
            return found;
        }
    }
}
