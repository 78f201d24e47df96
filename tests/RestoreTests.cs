/*
 * Tests the restore side of office365bkp by backing up a Mailbox fixture to a zip, replaying it
 * through the restore methods, and reading back what lands in each folder. The Restore helper
 * reads the folder metadata into the static Guid_restore and empties the static folderhash cache.
 * It then extracts each item entry, resolves or creates the entry's folder with Getfolderid, and
 * uploads the item together with any sidecar text. Because Guid_restore and folderhash are static
 * and shared, tests must reset or seed them before relying on them. The later tests call
 * uploadmailitems and Getfolderid directly on files written by hand into box.Root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Microsoft.Exchange.WebServices.Data;
using office365lib;
using Xunit;

namespace tests
{
    public class RestoreTests
    {
        /// <summary>
        /// Extensions of sidecar entries, which are never uploaded as items. Their text goes along
        /// with the item of the same stem: for an entry named stem plus any extension, archive[stem
        /// + ".taskprop"] and the others are looked up.
        /// </summary>
        private static readonly string[] Sidecars = { ".attendee", ".taskprop", ".vcfprop", ".noteprop" };
        /// <summary>
        /// Integer extended properties with ids 0x8B02 and 0x8B00 in one property set; the first
        /// test sets them on a sticky note and reads them back after restore.
        /// </summary>
        private static readonly ExtendedPropertyDefinition NoteWidth = new ExtendedPropertyDefinition(new Guid("0006200E-0000-0000-C000-000000000046"), 0x8B02, MapiPropertyType.Integer);
        private static readonly ExtendedPropertyDefinition NoteColor = new ExtendedPropertyDefinition(new Guid("0006200E-0000-0000-C000-000000000046"), 0x8B00, MapiPropertyType.Integer);

        // Restores the archive of box into target as example/Program.cs does.
        private static void Restore(Mailbox box, ExchangeService target, bool deleteditems)
        {
            // The folder metadata has to be loaded before the loop: as the class test shows,
            // Getfolderid falls back to Guid_restore when no class file exists.
            office365bkp.Guid_restore = Mailbox.Metadata(box.SetFolder + "/mail.linc", "Metadata.dat");
            // Emptied so that folders cached by an earlier restore, possibly against another
            // service, are not handed back for this target.
            office365bkp.folderhash = new Hashtable();
            using (ZipFile archive = ZipFile.Read(box.Destination))
                foreach (ZipEntry entry in archive.Entries.Where(e => !e.IsDirectory && !Sidecars.Contains(Path.GetExtension(e.FileName))))
                {
                    // Only the file name is kept, so entries with the same name in different
                    // folders share one local file; each is uploaded before the next overwrites
                    // it. ChangeExtension drops only the last extension, e.g.
                    // "Inbox/a.neg.meeting" gives stem "Inbox/a.neg".
                    string file = box.Root + "\\" + Path.GetFileName(entry.FileName), stem = Path.ChangeExtension(entry.FileName, null);
                    using (FileStream stream = File.Create(file))
                        entry.Extract(stream);
                    Folder folder = null;
                    // A folder's fldcls.txt entry carries its class; it is passed to Getfolderid
                    // as the class file and is never uploaded.
                    bool isClass = entry.FileName.EndsWith("/fldcls.txt");
                    // GetDirectoryName returns backslashes on Windows, so "Inbox/Board/x" becomes
                    // "Inbox\Board" and is turned back into "Inbox/Board". The resolved folder
                    // comes back through the ref parameter.
                    office365bkp.Getfolderid(isClass ? file : "", Path.GetDirectoryName(entry.FileName).Replace('\\', '/'), ref target, ref folder);
                    // The first extension in Sidecars order whose entry exists wins; if none
                    // exists, an empty string is passed on.
                    ZipEntry sidecar = Sidecars.Select(s => archive[stem + s]).FirstOrDefault(s => s != null);
                    if (!isClass)
                        office365bkp.uploadmailitems(ref target, ref folder, file, archive, entry.FileName, sidecar == null ? "" : Mailbox.Text(sidecar), deleteditems);
                }
        }

        /// <summary>
        /// Returns only the first 100 items, so the Single and Empty checks hold only for folders
        /// smaller than that.
        /// </summary>
        private static IEnumerable<Item> Items(ExchangeService service, FolderId folder)
        {
            return Folder.Bind(service, folder).FindItems(new ItemView(100));
        }

        /// <summary>
        /// Puts one of each kind of item in its usual folder, backs up, restores into a separate
        /// service, and checks each kind keeps its class, fields and folder.
        /// </summary>
        [Fact]
        public void RestoreBringsEveryKindBackIntoItsFolder()
        {
            using (Mailbox box = new Mailbox())
            {
                Folder inbox = box.Folder(WellKnownFolderName.Inbox);
                box.AddMessage(inbox.Id, "Hello");
                box.AddMessage(inbox.Id, "Accepted: Review", "IPM.Schedule.Meeting.Resp.Pos");
                box.AddMessage(inbox.Id, "Please do", "IPM.TaskRequest");
                box.AddMessage(box.AddFolder(inbox, "Board").Id, "Notice", "IPM.Post");
                EmailMessage note = new EmailMessage(box.Service) { Subject = "Sticky", ItemClass = "IPM.StickyNote" };
                note.SetExtendedProperty(NoteWidth, 200);
                note.SetExtendedProperty(NoteColor, 3);
                note.Save(WellKnownFolderName.Notes);
                Appointment meeting = new Appointment(box.Service) { Subject = "Review" };
                meeting.RequiredAttendees.Add("ann@example.com");
                meeting.OptionalAttendees.Add("bob@example.com");
                meeting.Attachments.AddFileAttachment("agenda.txt", Encoding.ASCII.GetBytes("AB"));
                meeting.Save(WellKnownFolderName.Calendar, SendInvitationsMode.SendToNone);
                Contact contact = new Contact(box.Service) { GivenName = "Ann", Surname = "Lee", CompanyName = "Acme", JobTitle = "Boss" };
                contact.EmailAddresses[EmailAddressKey.EmailAddress1] = "ann@example.com";
                contact.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x802C, MapiPropertyType.String), "Anne");
                contact.Save(WellKnownFolderName.Contacts);
                Task task = new Task(box.Service) { Subject = "Report & plan", Body = "Write it", PercentComplete = 50, Status = TaskStatus.InProgress };
                task.Attachments.AddFileAttachment("data.csv", Encoding.ASCII.GetBytes("12"));
                task.Attachments.AddFileAttachment("data.csv", Encoding.ASCII.GetBytes("34"));
                task.Save(WellKnownFolderName.Tasks);
                // Writes the archive that Restore later reads from box.Destination.
                box.Backup();

                ExchangeService target = new ExchangeService();
                // deleteditems is false, so nothing is expected in DeletedItems here.
                Restore(box, target, false);

                // The plain message comes back as IPM.Note, and the meeting response and task
                // request keep their classes, in the order they were added.
                Assert.Equal(new[] { "IPM.Note:Hello", "IPM.Schedule.Meeting.Resp.Pos:Accepted: Review", "IPM.TaskRequest:Please do" },
                    Items(target, WellKnownFolderName.Inbox).Select(i => i.ItemClass + ":" + i.Subject));
                // The post's class is not asserted: .eml.post files come back as IPM.Note.
                Folder board = Folder.Bind(target, WellKnownFolderName.Inbox).FindFolders(new FolderView(10)).Single();
                // The Board subfolder is recreated under Inbox with its single message.
                Assert.Equal("Board:Notice", board.DisplayName + ":" + Items(target, board.Id).Single().Subject);
                Item sticky = Items(target, WellKnownFolderName.Notes).Single();
                object width, color;
                sticky.TryGetProperty(NoteWidth, out width);
                sticky.TryGetProperty(NoteColor, out color);
                // Width 200 and colour 3 read back show that the note's extended properties
                // survive the round trip.
                Assert.Equal("IPM.StickyNote:Sticky:200:3", sticky.ItemClass + ":" + sticky.Subject + ":" + width + ":" + color);
                Appointment review = (Appointment)Items(target, WellKnownFolderName.Calendar).Single();
                // Counts of 1 and 1 show that required and optional attendees are restored to
                // their own lists without duplicates.
                Assert.Equal("IPM.Appointment:Review:1:ann@example.com:1:bob@example.com", string.Join(":", review.ItemClass, review.Subject,
                    review.RequiredAttendees.Count, review.RequiredAttendees[0].Address, review.OptionalAttendees.Count, review.OptionalAttendees[0].Address));
                FileAttachment agenda = (FileAttachment)review.Attachments.Single();
                // Only the suffix is checked, so any prefix added to the attachment name still
                // passes.
                Assert.EndsWith("agenda.txt:AB", agenda.Name + ":" + Encoding.ASCII.GetString(agenda.Content));
                // Restoring the appointment must not send invitations, which would leave copies in
                // Sent Items.
                Assert.Empty(Items(target, WellKnownFolderName.SentItems));
                Contact ann = (Contact)Items(target, WellKnownFolderName.Contacts).Single();
                // The last field is the yomi given name, set above through extended property
                // 0x802C.
                Assert.Equal("IPM.Contact:Ann Lee:Ann:Lee:Acme:Boss:ann@example.com:Anne", string.Join(":", ann.ItemClass, ann.DisplayName, ann.GivenName,
                    ann.Surname, ann.CompanyName, ann.JobTitle, ann.EmailAddresses[EmailAddressKey.EmailAddress1], ann.CompleteName.YomiGivenName));
                Task report = (Task)Items(target, WellKnownFolderName.Tasks).Single();
                // Both attachments named data.csv come back in order with their own contents, "12"
                // then "34".
                Assert.Equal("IPM.Task:Report & plan:Write it:50:InProgress:data.csv:12:data.csv:34", string.Join(":", report.ItemClass, report.Subject, report.Body,
                    report.PercentComplete, report.Status, string.Join(":", report.Attachments.Cast<FileAttachment>().Select(a => a.Name + ":" + Encoding.ASCII.GetString(a.Content)))));
            }
        }

        /// <summary>
        /// Backs up, edits the items, then restores into the same service: the items that are found
        /// are overwritten in place. A second restore into an empty service sends the items that
        /// cannot be found to Deleted Items.
        /// </summary>
        [Fact]
        public void RestoreUpdatesFoundItemsInPlaceAndSendsMissingOnesToDeletedItems()
        {
            using (Mailbox box = new Mailbox())
            {
                Task task = new Task(box.Service) { Subject = "Report", PercentComplete = 50 };
                task.Save(WellKnownFolderName.Tasks);
                Contact contact = new Contact(box.Service) { GivenName = "Ann", Surname = "Lee", JobTitle = "Boss" };
                contact.Save(WellKnownFolderName.Contacts);
                Appointment meeting = new Appointment(box.Service) { Subject = "Review" };
                meeting.RequiredAttendees.Add("ann@example.com");
                meeting.Save(WellKnownFolderName.Calendar, SendInvitationsMode.SendToNone);
                EmailMessage notice = box.AddMessage(box.Folder(WellKnownFolderName.Inbox).Id, "Notice", "IPM.Post");
                // The backup holds PercentComplete 50, JobTitle Boss and Subject Review; the
                // updates below change all three.
                box.Backup();
                task.PercentComplete = 90;
                task.Update(ConflictResolutionMode.AutoResolve);
                contact.JobTitle = "Clerk";
                contact.Update(ConflictResolutionMode.AutoResolve);
                meeting.Subject = "Moved";
                meeting.Update(ConflictResolutionMode.AutoResolve);

                // Restores into the same service the backup came from, so each item can be matched
                // to its existing copy.
                Restore(box, box.Service, true);

                Task report = (Task)Items(box.Service, WellKnownFolderName.Tasks).Single();
                Contact ann = (Contact)Items(box.Service, WellKnownFolderName.Contacts).Single();
                Item review = Items(box.Service, WellKnownFolderName.Calendar).Single();
                Item post = Items(box.Service, WellKnownFolderName.Inbox).Single();
                // Matching ids prove the items were updated rather than recreated, and the values
                // are back to the backup's. The meeting subject is checked through its MIME
                // content.
                Assert.Equal(new[] { task.Id.UniqueId + ":50", contact.Id.UniqueId + ":Boss", meeting.Id.UniqueId + ":True", notice.Id.UniqueId }, new[] { report.Id.UniqueId + ":" + report.PercentComplete,
                    ann.Id.UniqueId + ":" + ann.JobTitle, review.Id.UniqueId + ":" + Encoding.UTF8.GetString(review.MimeContent.Content).Contains("Subject: Review"), post.Id.UniqueId });
                Assert.Empty(Items(box.Service, WellKnownFolderName.SentItems));

                // This service holds none of the backed-up items, so none of them can be matched.
                ExchangeService fresh = new ExchangeService();
                Restore(box, fresh, true);

                // Sorted so that the check does not depend on upload order. The Inbox post is not
                // in this list.
                Assert.Equal(new[] { "IPM.Appointment", "IPM.Contact", "IPM.Task" }, Items(fresh, WellKnownFolderName.DeletedItems).Select(i => i.ItemClass).OrderBy(c => c));
                Assert.Empty(Items(fresh, WellKnownFolderName.SentItems));
            }
        }

        /// <summary>
        /// Each file's compound extension selects the item class, e.g. "a.neg.meeting" is uploaded
        /// as IPM.Schedule.Meeting.Resp.Neg.
        /// </summary>
        [Fact]
        public void MeetingTaskRequestAndJournalFilesTakeTheirClassFromTheFileName()
        {
            using (Mailbox box = new Mailbox())
            {
                string[] expected = { "a.neg.meeting:IPM.Schedule.Meeting.Resp.Neg", "b.tent.meeting:IPM.Schedule.Meeting.Resp.Tent",
                    "c.request.meeting:IPM.Schedule.Meeting.Request", "d.canceled.meeting:IPM.Schedule.Meeting.Canceled", "e.accept.taskrequest:IPM.TaskRequest.Accept",
                    "f.decline.taskrequest:IPM.TaskRequest.Decline", "g.update.taskrequest:IPM.TaskRequest.Update", "h.journal:IPM.Activity" };
                Folder inbox = box.Folder(WellKnownFolderName.Inbox);
                foreach (string name in expected.Select(e => e.Split(':')[0]))
                {
                    // A minimal MIME message whose subject is the file name, so each result can be
                    // paired with its file.
                    File.WriteAllText(box.Root + "/" + name, "Subject: " + name + "\r\n\r\nBody\r\n");
                    // Written with "/" but passed with "\\"; on Windows both name the same file.
                    // The archive is null and the later parameters keep their defaults.
                    office365bkp.uploadmailitems(ref box.Service, ref inbox, box.Root + "\\" + name, null, "Inbox/" + name);
                }

                Assert.Equal(expected, Items(box.Service, inbox.Id).Select(i => i.Subject + ":" + i.ItemClass));
            }
        }

        /// <summary>
        /// Checks that a nested path is created once, then served from folderhash, and found on the
        /// server after the cache is cleared.
        /// </summary>
        [Fact]
        public void GetfolderidMakesANestedPathOnceAndFindsItAfter()
        {
            using (Mailbox box = new Mailbox())
            {
                File.WriteAllText(box.Root + "/fldcls.txt", "IPF.Task");
                Folder first = null, cached = null, found = null;
                // Creates Inbox/Projects/Alpha, taking the class IPF.Task from fldcls.txt.
                office365bkp.Getfolderid(box.Root + "\\fldcls.txt", "Inbox/Projects/Alpha", ref box.Service, ref first);
                // Assert.Same below requires that this call returns the cached Folder object
                // itself.
                office365bkp.Getfolderid_tem("Inbox/Projects/Alpha", ref box.Service, ref cached);
                // Clearing the cache makes the next call search the server, where a second Alpha
                // must not be created.
                office365bkp.folderhash = new Hashtable();
                office365bkp.Getfolderid("", "Inbox/Projects/Alpha", ref box.Service, ref found);

                Folder projects = box.Folder(WellKnownFolderName.Inbox).FindFolders(new FolderView(10)).Single();
                Folder alpha = projects.FindFolders(new FolderView(10)).Single();
                Assert.Equal("Projects/Alpha:IPF.Task", projects.DisplayName + "/" + alpha.DisplayName + ":" + alpha.FolderClass);
                Assert.Same(first, cached);
                // Distinct leaving one id shows that both calls resolved to the single Alpha
                // folder.
                Assert.Equal(new[] { alpha.Id.UniqueId }, new[] { first, found }.Select(f => f.Id.UniqueId).Distinct());
            }
        }

        /// <summary>
        /// Class precedence: the class file's text first, then the Guid_restore entry for the path
        /// when the file is missing, else IPF.Note.
        /// </summary>
        [Fact]
        public void GetfolderidTakesTheClassFromTheFileThenTheMetadataElseNote()
        {
            using (Mailbox box = new Mailbox())
            {
                File.WriteAllText(box.Root + "/fldcls.txt", "IPF.Task");
                foreach (string path in new[] { "Filed", "Archive", "Templates" })
                    office365bkp.Guid_restore[path] = "IPF.Contact";
                Folder filed = null, archive = null, loose = null, templates = null;
                office365bkp.Getfolderid(box.Root + "\\fldcls.txt", "Filed", ref box.Service, ref filed);
                office365bkp.Getfolderid(box.Root + "\\missing.txt", "Archive", ref box.Service, ref archive);
                office365bkp.Getfolderid("", "Loose", ref box.Service, ref loose);
                // Templates gets IPF.Note despite its Guid_restore entry, so Getfolderid_tem
                // ignores the metadata.
                office365bkp.Getfolderid_tem("Templates", ref box.Service, ref templates);

                Assert.Equal(new[] { "IPF.Task", "IPF.Contact", "IPF.Note", "IPF.Note" }, new[] { filed, archive, loose, templates }.Select(f => f.FolderClass));
            }
        }

        /// <summary>
        /// Uploads one vCard with an XML sidecar and checks where each line and the sidecar element
        /// end up on the contact.
        /// </summary>
        [Fact]
        public void VcardLinesFillTheContactFields()
        {
            using (Mailbox box = new Mailbox())
            {
                // ORG splits into company and department. The two EMAIL lines fill address slots 1
                // and 2 in order, and the TEL types choose business, home, mobile and business
                // fax.
                File.WriteAllText(box.Root + "/ann.vcf", "BEGIN:VCARD\r\nN:Lee;Ann;;;\r\nFN:Ann Lee\r\nORG:Acme;Sales\r\nEMAIL;TYPE=INTERNET:ann@example.com\r\n" +
                    "EMAIL;TYPE=INTERNET:ann@home.example\r\nTEL;TYPE=WORK,VOICE:100\r\nTEL;TYPE=HOME,VOICE:200\r\nTEL;TYPE=CELL:300\r\nTEL;TYPE=WORK,FAX:400\r\n" +
                    "ADR;TYPE=WORK:;;1 Main St;Springfield;IL;62701;USA\r\nLABEL;TYPE=WORK:1 Main St\r\nX-MS-OFFICE:B12\r\nEND:VCARD\r\n");
                Folder contacts = box.Folder(WellKnownFolderName.Contacts);

                // The sidecar element hobby supplies the value read from 0x3A43 below.
                office365bkp.uploadmailitems(ref box.Service, ref contacts, box.Root + "\\ann.vcf", null, "Contacts/ann.vcf", "<root><hobby>Chess</hobby></root>");

                Contact ann = (Contact)Items(box.Service, contacts.Id).Single();
                object office, hobby;
                // The X-MS-OFFICE value B12 is expected under this property id.
                ann.TryGetProperty(new ExtendedPropertyDefinition(0x3A19, MapiPropertyType.String), out office);
                ann.TryGetProperty(new ExtendedPropertyDefinition(0x3A43, MapiPropertyType.String), out hobby);
                // The ADR line with TYPE=WORK is expected in the business address.
                PhysicalAddressEntry work = ann.PhysicalAddresses[PhysicalAddressKey.Business];
                Assert.Equal("Ann Lee:Acme:Sales:ann@example.com:ann@home.example:100:200:300:400:1 Main St:Springfield:IL:62701:USA:B12:Chess", string.Join(":",
                    ann.DisplayName, ann.CompanyName, ann.Department, ann.EmailAddresses[EmailAddressKey.EmailAddress1], ann.EmailAddresses[EmailAddressKey.EmailAddress2],
                    ann.PhoneNumbers[PhoneNumberKey.BusinessPhone], ann.PhoneNumbers[PhoneNumberKey.HomePhone], ann.PhoneNumbers[PhoneNumberKey.MobilePhone],
                    ann.PhoneNumbers[PhoneNumberKey.BusinessFax], work.Street, work.City, work.State, work.PostalCode, work.CountryOrRegion, office, hobby));
            }
        }
    }
}
