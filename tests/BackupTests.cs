/*
 * Runs whole backups through Mailbox.Backup on a fresh Mailbox per test, then checks three kinds
 * of output: archive entries read with Mailbox.Entries, backup.ini values read with Mailbox.Ini,
 * and Metadata hashtables stored inside mail.linc. Each test fills folders, runs Backup and then
 * asserts. The incremental test runs Backup twice on the same Mailbox, so the second run finds the
 * ini and the archives that the first run left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using office365lib;
using Xunit;

namespace tests
{
    public class BackupTests
    {
        [Fact]
        public void FullBackupArchivesEveryFolderWithItsItems()
        {
            using (Mailbox box = new Mailbox())
            {
                Folder inbox = box.Folder(WellKnownFolderName.Inbox);
                EmailMessage hello = box.AddMessage(inbox.Id, "Hello");
                Folder projects = box.AddFolder(inbox, "Projects");
                box.AddMessage(projects.Id, "Plan");
                // Appointments, contacts and tasks are saved straight to their well-known folders,
                // so the backup has to walk Calendar, Contacts and Tasks as well as the mail tree.
                Appointment meeting = new Appointment(box.Service) { Subject = "Review", Start = new DateTime(2026, 12, 18, 9, 0, 0) };
                meeting.RequiredAttendees.Add("ann@example.com");
                meeting.Save(WellKnownFolderName.Calendar);
                Contact contact = new Contact(box.Service) { Subject = "Ann Lee", GivenName = "Ann", Surname = "Lee" };
                contact.Save(WellKnownFolderName.Contacts);
                new Task(box.Service) { Subject = "Report" }.Save(WellKnownFolderName.Tasks);

                box.Backup();

                // Entry names are folder paths joined with '/', and each item name has a suffix
                // after '-' before its extension, so the asserts find items by prefix and
                // extension, not by exact name.
                Dictionary<string, string> entries = Mailbox.Entries(box.Destination);
                // Each folder gets a fldcls.txt entry that holds its folder class; AddFolder gives
                // subfolders IPF.Note by default.
                Assert.Equal("IPF.Note", entries["Inbox/fldcls.txt"]);
                Assert.Equal("IPF.Note", entries["Inbox/Projects/fldcls.txt"]);
                Assert.Equal("IPF.Appointment", entries["Calendar/fldcls.txt"]);
                Assert.Contains(entries.Keys, k => k.StartsWith("Inbox/Hello-") && k.EndsWith(".eml"));
                Assert.Contains(entries.Keys, k => k.StartsWith("Inbox/Projects/Plan-") && k.EndsWith(".eml"));
                string review = entries.Keys.Single(k => k.StartsWith("Calendar/Review-") && k.EndsWith(".ics"));
                // The attendee sidecar has the same name as the .ics entry with only the extension
                // changed, and it lists required attendees after "Required =;".
                Assert.Contains("Required =;ann@example.com", entries[review.Replace(".ics", ".attendee")]);
                Assert.Contains(entries.Keys, k => k.StartsWith("Contacts/Ann Lee-") && k.EndsWith(".vcf"));
                string report = entries.Keys.Single(k => k.StartsWith("Tasks/Report-") && k.EndsWith(".taskprop"));
                DateTime modified;
                // The .taskprop entry is XML, and its LastModifiedtime element must parse as a
                // date.
                Assert.True(DateTime.TryParse(System.Xml.Linq.XElement.Parse(entries[report]).Element("LastModifiedtime").Value, out modified));

                // Count is 1 after one run, and Sync has one key per folder path, with nested
                // folder names joined by a backspace character.
                Assert.Equal("1", box.Ini("Backup", "Count"));
                Assert.Equal(TimeZoneInfo.Local.Id, box.Ini("Backup", "TimeZone"));
                Assert.NotNull(box.Ini("Sync", "Inbox"));
                Assert.NotNull(box.Ini("Sync", "Inbox\bProjects"));
                // Metadata.dat inside mail.linc maps each archive entry name to the item's
                // UniqueId, for messages and appointments alike.
                Hashtable metadata = Mailbox.Metadata(box.SetFolder + "/mail.linc", "Metadata.dat");
                string helloEntry = entries.Keys.Single(k => k.StartsWith("Inbox/Hello-"));
                Assert.Equal(hello.Id.UniqueId, metadata[helloEntry]);
                Assert.Equal(meeting.Id.UniqueId, metadata[review]);
            }
        }

        [Fact]
        public void SiblingSubfoldersKeepTheirOwnPaths()
        {
            using (Mailbox box = new Mailbox())
            {
                Folder projects = box.AddFolder(box.Folder(WellKnownFolderName.Inbox), "Projects");
                box.AddMessage(box.AddFolder(projects, "Alpha").Id, "First");
                box.AddMessage(box.AddFolder(projects, "Beta").Id, "Second");

                box.Backup();

                Dictionary<string, string> entries = Mailbox.Entries(box.Destination);
                Assert.Contains(entries.Keys, k => k.StartsWith("Inbox/Projects/Alpha/First-"));
                Assert.Contains(entries.Keys, k => k.StartsWith("Inbox/Projects/Beta/Second-"));
                Assert.Contains("Inbox/Projects/Beta/fldcls.txt", entries.Keys);
                // Beta is a sibling of Alpha, not a child, so a path built for one subfolder must
                // not carry over into the next.
                Assert.DoesNotContain(entries.Keys, k => k.StartsWith("Inbox/Projects/Alpha/Beta"));
                Assert.NotNull(box.Ini("Sync", "Inbox\bProjects\bBeta"));
            }
        }

        [Fact]
        public void TaskRequestIsArchivedByItsOwnExporter()
        {
            using (Mailbox box = new Mailbox())
            {
                // The third argument sets ItemClass, so this message takes the task-request path
                // and gets a .taskrequest entry instead of an .eml.
                box.AddMessage(box.Folder(WellKnownFolderName.Inbox).Id, "Please review", "IPM.TaskRequest");

                box.Backup();

                Assert.Contains(Mailbox.Entries(box.Destination).Keys, k => k.StartsWith("Inbox/Please review-") && k.EndsWith(".taskrequest"));
            }
        }

        [Fact]
        public void IncrementalBackupWritesOnlyWhatChanged()
        {
            using (Mailbox box = new Mailbox())
            {
                FolderId inbox = box.Folder(WellKnownFolderName.Inbox).Id;
                EmailMessage changed = box.AddMessage(inbox, "Draft plan");
                box.AddMessage(inbox, "Untouched");
                box.Backup();

                box.AddMessage(inbox, "Arrived later");
                // Between the two runs one message is added and one is renamed, so the untouched
                // message must not be written again.
                changed.Subject = "Final plan";
                changed.Update(ConflictResolutionMode.AutoResolve);
                // Guid_hash is cleared before the second run, as the Mailbox constructor clears it
                // before the first.
                office365bkp.Guid_hash = new Hashtable();
                box.Backup();

                string linc = box.SetFolder + "/mail.linc";
                // The increment and its metadata are not left loose in the set folder; both sit
                // inside mail.linc, so the archive is extracted to Root before it is read.
                Assert.False(File.Exists(box.SetFolder + "/mail_inc_1.ofl"));
                Assert.False(File.Exists(box.SetFolder + "/Metadata_inc_1.dat"));
                string archive = Path.Combine(box.Root, "mail_inc_1.ofl");
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(linc))
                    zip["mail_inc_1.ofl"].Extract(box.Root);
                List<string> items = Mailbox.Entries(archive).Keys.Where(k => !k.EndsWith("fldcls.txt")).ToList();
                // Only the two changed items are counted (fldcls.txt entries are left out), and
                // the renamed message keeps its UniqueId under its new entry name.
                Assert.Equal(2, items.Count);
                Assert.Contains(items, k => k.StartsWith("Inbox/Arrived later-"));
                Assert.Contains(items, k => k.StartsWith("Inbox/Final plan-"));
                Assert.Equal(changed.Id.UniqueId, Mailbox.Metadata(linc, "Metadata_inc_1.dat")[items.Single(k => k.StartsWith("Inbox/Final plan-"))]);
                Assert.Equal("2", box.Ini("Backup", "Count"));
                // Count rises to 2, and Linc records the increment as the linc and metadata file
                // names, each with a leading backslash, joined by a backspace character.
                Assert.Equal("\\mail_inc_1.ofl\b\\Metadata_inc_1.dat", box.Ini("Backup", "Linc"));
            }
        }
    }
}
