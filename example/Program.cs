// Plays the library's caller: backs up a stand-in mailbox with office365bkp.backupmailbox, then
// restores the archive into a second stand-in mailbox with uploadmailitems.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Ionic.Zip;
using Microsoft.Exchange.WebServices.Data;
using office365lib;

namespace example
{
    public static class Program
    {
        /// <summary>
        /// Extensions of the sidecar entries that writemailbytearray writes beside an item; the
        /// restore never uploads these as items and passes their text along with the item whose
        /// entry name has the same stem.
        /// </summary>
        private static readonly string[] Sidecars = { ".attendee", ".taskprop", ".vcfprop", ".noteprop" };

        /// <summary>
        /// Returns 1 when no destination is given or no archive file appears at it, and 0 once the
        /// archive has been listed and restored.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: example.exe DESTINATION [item files: .eml .ics .vcf]");
                return 1;
            }
            string destination = args[0];
            ExchangeService service = new ExchangeService();
            // With no item files given, one short message is saved to the Inbox, so the mailbox
            // holds at least one item to back up.
            if (args.Length == 1)
                new EmailMessage(service) { Subject = "Hello", Body = "A short message." }.Save(WellKnownFolderName.Inbox);
            foreach (string file in args.Skip(1))
            {
                string extension = Path.GetExtension(file).ToLower();
                // The extension picks both the item type and its folder: ".ics" makes an
                // appointment in Calendar, ".vcf" a contact in Contacts, and anything else an
                // email in Inbox.
                Item item = extension == ".ics" ? new Appointment(service) : extension == ".vcf" ? new Contact(service) : (Item)new EmailMessage(service);
                item.MimeContent = new MimeContent("UTF-8", File.ReadAllBytes(file));
                item.Save(extension == ".ics" ? WellKnownFolderName.Calendar : extension == ".vcf" ? WellKnownFolderName.Contacts : WellKnownFolderName.Inbox);
            }

            FolderId root = null;
            Mailbox mailbox = null;
            office365bkp.backupmailbox(ref service, ref root, ref mailbox, "user1@example.com", destination);
            if (!File.Exists(destination))
            {
                Console.Error.WriteLine("No archive was written: the destination needs a backslash before the file name.");
                return 1;
            }
            Console.WriteLine("Archive " + destination + ":");
            using (ZipFile archive = ZipFile.Read(destination))
            {
                foreach (ZipEntry entry in archive.Entries.Where(e => !e.IsDirectory))
                    Console.WriteLine("  " + entry.FileName);
                // The metadata archive path comes from the destination with ".ofl" replaced by
                // ".linc", so "C:\bk\box.ofl" gives "C:\bk\box.linc".
                Restore(archive, destination.Replace(".ofl", ".linc"));
            }
            return 0;
        }

        // Restores every item of the archive into a second mailbox, as a caller does.
        private static void Restore(ZipFile archive, string linc)
        {
            ExchangeService target = new ExchangeService();
            using (ZipFile lincZip = ZipFile.Read(linc))
            {
                MemoryStream metadata = new MemoryStream();
                lincZip["Metadata.dat"].Extract(metadata);
                // Extract leaves the stream at its end, so it is rewound before the Hashtable is
                // deserialized into Guid_restore, which is set before any item is uploaded.
                metadata.Position = 0;
                office365bkp.Guid_restore = (Hashtable)new BinaryFormatter().Deserialize(metadata);
            }
            // A fresh, uniquely named folder holds the extracted entries and is deleted with its
            // contents after all uploads.
            string temp = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // Every folder marker goes through Getfolderid, with its extracted file and its
            // archive directory path, before any item is handled.
            foreach (ZipEntry entry in archive.Entries.Where(e => e.FileName.EndsWith("/fldcls.txt")))
            {
                Folder folder = null;
                office365bkp.Getfolderid(Extract(entry, temp), Path.GetDirectoryName(entry.FileName).Replace('\\', '/'), ref target, ref folder);
            }
            // Every file entry that is neither a folder marker nor a sidecar is uploaded as an
            // item.
            foreach (ZipEntry entry in archive.Entries.Where(e => !e.IsDirectory && !e.FileName.EndsWith("/fldcls.txt") && !Sidecars.Contains(Path.GetExtension(e.FileName))))
            {
                Folder folder = null;
                // With an empty marker argument, the call is used only to fill folder for the
                // entry's directory.
                office365bkp.Getfolderid("", Path.GetDirectoryName(entry.FileName).Replace('\\', '/'), ref target, ref folder);
                // The stem is the entry name without its extension, so "Inbox/Hi-123.eml" gives
                // "Inbox/Hi-123", and adding ".attendee" names its sidecar.
                string stem = entry.FileName.Substring(0, entry.FileName.Length - Path.GetExtension(entry.FileName).Length);
                // The first sidecar found in Sidecars order is used; an item without one passes an
                // empty string.
                ZipEntry sidecar = Sidecars.Select(s => archive[stem + s]).FirstOrDefault(s => s != null);
                string sidecarText = "";
                if (sidecar != null)
                    sidecarText = File.ReadAllText(Extract(sidecar, temp));
                office365bkp.uploadmailitems(ref target, ref folder, Extract(entry, temp), archive, entry.FileName, sidecarText);
            }
            Directory.Delete(temp, true);
            Console.WriteLine("Restored mailbox:");
            Print(Folder.Bind(target, WellKnownFolderName.MsgFolderRoot), "");
        }

        // The entry as a file of the same name in folder, with a backslash before the name as the
        // library expects.
        private static string Extract(ZipEntry entry, string folder)
        {
            // Only the name part is kept, so an entry with the same name as an earlier one
            // replaces its file; each file is used before the next extraction.
            string path = folder + "\\" + Path.GetFileName(entry.FileName);
            using (FileStream file = File.Create(path))
                entry.Extract(file);
            return path;
        }

        private static void Print(Folder folder, string path)
        {
            // Depth-first walk: each folder is printed with its item count and items, and child
            // paths add the display name and "/".
            foreach (Folder child in folder.FindFolders(new FolderView(int.MaxValue)))
            {
                FindItemsResults<Item> items = child.FindItems(new ItemView(int.MaxValue));
                Console.WriteLine("  " + path + child.DisplayName + " (" + items.TotalCount + ")");
                foreach (Item item in items)
                    Console.WriteLine("    " + item.ItemClass + ": " + item.Subject);
                Print(child, path + child.DisplayName + "/");
            }
        }
    }
}
