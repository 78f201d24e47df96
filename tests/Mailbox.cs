/*
 * Each Mailbox is a fresh fixture: an ExchangeService, a unique temp directory, and office365bkp's
 * static counters, paths and hashtables reset, with Dispose deleting the directory. Because that
 * library state is static, the assembly attribute turns off parallel test runs. The static helpers
 * read results back: Entries returns an archive's text by entry name, Metadata deserializes a
 * Hashtable from one entry of the linc, and Ini reads one value from backup.ini.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Ionic.Zip;
using Microsoft.Exchange.WebServices.Data;
using office365lib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // A stand-in mailbox and a backup set folder of the test's own, with the library's static
    // state reset as a caller starting a run finds it.
    public class Mailbox : IDisposable
    {
        public ExchangeService Service = new ExchangeService();
        /// <summary>
        /// A new Guid for each instance keeps each test's files apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "o365test-" + Guid.NewGuid().ToString("N"));

        public Mailbox()
        {
            Directory.CreateDirectory(Root);
            office365bkp.nErrorcount = 0;
            office365bkp.zipcount = 0;
            office365bkp.countzip = 1;
            office365bkp.inipath = "";
            office365bkp.destination_temp = "";
            office365bkp.inc_status = "";
            office365bkp.Guid_hash = new Hashtable();
            office365bkp.Guid_restore = new Hashtable();
            office365bkp.folderhash = new Hashtable();
        }

        // The backup set folder, and the destination inside it with a backslash before the name.
        public string SetFolder { get { return Root + "/set"; } }
        public string Destination { get { return Root + "/set\\mail.ofl"; } }

        public void Dispose() { Directory.Delete(Root, true); }

        public Folder Folder(WellKnownFolderName name) { return Microsoft.Exchange.WebServices.Data.Folder.Bind(Service, name); }

        public Folder AddFolder(Folder parent, string name, string folderClass = "IPF.Note")
        {
            Folder folder = new Folder(Service) { DisplayName = name, FolderClass = folderClass };
            folder.Save(parent.Id);
            return folder;
        }

        public EmailMessage AddMessage(FolderId folder, string subject, string itemClass = "IPM.Note")
        {
            EmailMessage message = new EmailMessage(Service) { Subject = subject, Body = "Body of " + subject, ItemClass = itemClass };
            message.Save(folder);
            return message;
        }

        public void Backup()
        {
            FolderId root = null;
            Microsoft.Exchange.WebServices.Data.Mailbox owner = null;
            // root and owner are passed by ref as null; the only other inputs are the account name
            // and the destination.
            office365bkp.backupmailbox(ref Service, ref root, ref owner, "user1@example.com", Destination);
        }

        public static Dictionary<string, string> Entries(string archive)
        {
            // Directory entries are skipped, keys are the zip's '/'-separated names, and a
            // duplicate name makes ToDictionary throw.
            using (ZipFile zip = ZipFile.Read(archive))
                return zip.Entries.Where(e => !e.IsDirectory).ToDictionary(e => e.FileName, e => Text(e));
        }

        public static string Text(ZipEntry entry)
        {
            MemoryStream stream = new MemoryStream();
            entry.Extract(stream);
            stream.Position = 0;
            // Position is rewound after Extract so the reader starts at the entry's first byte.
            return new StreamReader(stream).ReadToEnd();
        }

        public static Hashtable Metadata(string linc, string name)
        {
            using (ZipFile zip = ZipFile.Read(linc))
            {
                MemoryStream stream = new MemoryStream();
                zip[name].Extract(stream);
                stream.Position = 0;
                // The entry must hold a Hashtable serialized with BinaryFormatter; the cast throws
                // if it holds anything else.
                return (Hashtable)new BinaryFormatter().Deserialize(stream);
            }
        }

        public string Ini(string section, string key)
        {
            // Lines are skipped up to the [section] header and then read until the next header. A
            // key matches with or without a space before '=', so "Inbox" does not match a longer
            // key such as "Inbox\bProjects". Example: "Count = 2" gives "2", and a missing key
            // gives null.
            return File.ReadAllLines(SetFolder + "/backup.ini").SkipWhile(l => l.Trim() != "[" + section + "]").Skip(1)
                .TakeWhile(l => !l.StartsWith("[")).Where(l => l.StartsWith(key + " =") || l.StartsWith(key + "="))
                .Select(l => l.Substring(l.IndexOf('=') + 1).Trim()).FirstOrDefault();
        }
    }
}
