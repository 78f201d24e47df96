/*
 * Calls office365bkp's exporters, zip writers, ini writers and status check one at a time, outside
 * a full backup run, and checks what each one leaves behind. Any test that exports must first
 * create the set folder and point office365bkp.destination_temp at box.Destination; Mixed and
 * ExportOne do this for their callers. Names strips the time suffix from entry names so that
 * expected lists can be matched exactly, and Subjects reads the Subject headers of the entries in
 * one folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.WebServices.Data;
using office365lib;
using Xunit;

namespace tests
{
    public class ExportTests
    {
        // The archive's entry names with the time suffix ("-63891234567890.10") cut out, sorted.
        static List<string> Names(string archive)
        {
            // Example: "Inbox/Hello-63891234567890.10.eml" becomes "Inbox/Hello.eml". The lazy
            // match stops at the first dot that is followed by a letter, so the whole stamp is
            // cut, including any dots or commas, and the extension stays. Ordinal sorting keeps
            // the order the same in every culture.
            return Mailbox.Entries(archive).Keys.Select(k => Regex.Replace(k, @"-\d[\d.,]*?(?=\.[A-Za-z])", "")).OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        // The Subject header of every entry right in the folder path, sorted.
        static List<string> Subjects(Dictionary<string, string> entries, string folder)
        {
            // An entry counts only when the text before its last '/' equals folder exactly, so
            // subfolder entries are left out. The multiline pattern takes the first Subject line
            // and drops a trailing carriage return.
            return entries.Where(e => e.Key.Substring(0, e.Key.LastIndexOf('/')) == folder)
                .Select(e => Regex.Match(e.Value, @"^Subject: (.*?)\r?$", RegexOptions.Multiline)).Where(m => m.Success)
                .Select(m => m.Groups[1].Value).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        // Two messages before the offset, then one item of each kind (with extra, also the classes
        // only Exportonsingleitem routes apart), in folder "M".
        static Folder Mixed(Mailbox box, bool extra)
        {
            // Creates the set folder and points destination_temp at the archive that the tests
            // then read with Names.
            Directory.CreateDirectory(box.SetFolder);
            office365bkp.destination_temp = box.Destination;
            Folder folder = box.AddFolder(box.Folder(WellKnownFolderName.Inbox), "M");
            // The two Early messages come first so that an offset of 2 can be checked to skip
            // them; neither one appears in any expected list.
            box.AddMessage(folder.Id, "Early0");
            box.AddMessage(folder.Id, "Early1");
            box.AddMessage(folder.Id, "Mail");
            box.AddMessage(folder.Id, "Sticky", "IPM.StickyNote");
            new Appointment(box.Service) { Subject = "Review", Start = new DateTime(2026, 12, 18, 9, 0, 0) }.Save(folder.Id);
            new Contact(box.Service) { Subject = "Ann Lee", GivenName = "Ann", Surname = "Lee" }.Save(folder.Id);
            new Task(box.Service) { Subject = "Report" }.Save(folder.Id);
            if (extra)
            {
                box.AddMessage(folder.Id, "Invite", "IPM.Schedule.Meeting.Request");
                box.AddMessage(folder.Id, "Assign", "IPM.TaskRequest");
                box.AddMessage(folder.Id, "Notice", "IPM.Post");
            }
            return folder;
        }

        // One message of the class in Inbox, as FindItems gives it, through the exporter that
        // Exportonsingleitem picks for it; the archive's one entry name.
        static string ExportOne(Mailbox box, string itemClass)
        {
            Directory.CreateDirectory(box.SetFolder);
            office365bkp.destination_temp = box.Destination;
            box.AddMessage(WellKnownFolderName.Inbox, "Subject", itemClass);
            // Inbox is empty before this call, so the one item in a one-item view is the message
            // just added.
            Item item = box.Folder(WellKnownFolderName.Inbox).FindItems(new ItemView(1)).Items[0];
            string error = "";
            PropertySet props = null;
            // Task requests and meeting classes each have their own exporter, and every other
            // class goes through extramail; props is passed in as null.
            if (itemClass.StartsWith("IPM.TaskRequest"))
                office365bkp.Exportindividualtaskrequest(ref box.Service, item, ref props, box.Destination, "Inbox", itemClass, ref error);
            else if (itemClass.StartsWith("IPM.Schedule.Meeting"))
                office365bkp.Exportindividualmeeting(ref box.Service, item, ref props, box.Destination, "Inbox", itemClass, ref error);
            else
                office365bkp.extramail(ref box.Service, item, ref props, box.Destination, "Inbox", ref error);
            // Single fails the test unless exactly one entry was written.
            return Names(box.Destination).Single();
        }

        [Fact]
        public void ExportMailJoinsPagesAndTakesSubfolders()
        {
            using (Mailbox box = new Mailbox())
            {
                Directory.CreateDirectory(box.SetFolder);
                Folder inbox = box.Folder(WellKnownFolderName.Inbox);
                // There are 105 messages, named M000 to M104, so an ordinal sort of their subjects
                // gives this list; the test expects each one exactly once, with none lost or
                // doubled.
                List<string> expected = Enumerable.Range(0, 105).Select(i => "M" + i.ToString("000")).ToList();
                expected.ForEach(s => box.AddMessage(inbox.Id, s));
                Folder projects = box.AddFolder(inbox, "Projects");
                box.AddMessage(projects.Id, "P0");
                box.AddMessage(projects.Id, "P1");
                office365bkp.destination_temp = box.Destination;
                string error = "";

                office365bkp.ExportMAIL(ref box.Service, ref inbox, box.Destination, ref error);

                Dictionary<string, string> entries = Mailbox.Entries(box.Destination);
                Assert.Equal(expected, Subjects(entries, "Inbox"));
                // Subfolder items are exported under their own path, Inbox/Projects.
                Assert.Equal(new[] { "Inbox/Projects/P0.eml", "Inbox/Projects/P1.eml" }, Names(box.Destination).Where(n => n.StartsWith("Inbox/Projects/P")));
            }
        }

        [Fact]
        public void BatchFailureExportsFromTheOffsetThroughEachExporter()
        {
            using (Mailbox box = new Mailbox())
            {
                Folder folder = Mixed(box, false);
                string error = "";

                // With offset 2 and the two Early messages first, the expected list holds one item
                // of each kind plus the sidecar its exporter adds: .vcfprop for contacts,
                // .taskprop for tasks, .attendee for appointments and .noteprop for sticky notes.
                office365bkp.Exportonbatchfailure(ref box.Service, ref folder, 2, box.Destination, "M", ref error);

                Assert.Equal(new[] { "M/Ann Lee.vcf", "M/Ann Lee.vcfprop", "M/Mail.eml", "M/Report.task", "M/Report.taskprop",
                    "M/Review.attendee", "M/Review.ics", "M/Sticky.note", "M/Sticky.noteprop" }, Names(box.Destination));
            }
        }

        [Fact]
        public void SingleItemExportsFromTheOffsetThroughEachExporter()
        {
            using (Mailbox box = new Mailbox())
            {
                Folder folder = Mixed(box, true);
                string error = "";

                // With the extra classes added, the single-item path also writes .request.meeting
                // for the meeting request, .taskrequest for the task request and .eml.post for the
                // post.
                office365bkp.Exportonsingleitem(ref box.Service, ref folder, 2, box.Destination, "M", ref error);

                Assert.Equal(new[] { "M/Ann Lee.vcf", "M/Ann Lee.vcfprop", "M/Assign.taskrequest", "M/Invite.request.meeting", "M/Mail.eml",
                    "M/Notice.eml.post", "M/Report.task", "M/Report.taskprop", "M/Review.attendee", "M/Review.ics", "M/Sticky.note",
                    "M/Sticky.noteprop" }, Names(box.Destination));
            }
        }

        [Fact]
        public void RecurrencePrintsFirstAndLastOccurrenceOrThatItIsNoSeries()
        {
            using (Mailbox box = new Mailbox())
            {
                string ics = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:Standup\r\nDTSTART:20261201T090000\r\nDTEND:20261201T091500\r\n" +
                    "RRULE:FREQ=DAILY;COUNT=5\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
                // The series is built from raw iCalendar with a daily rule and COUNT=5, so the
                // first occurrence falls on the DTSTART day and the last falls four days later at
                // the same time.
                Appointment series = new Appointment(box.Service) { MimeContent = new MimeContent("UTF-8", Encoding.UTF8.GetBytes(ics)) };
                series.Save(WellKnownFolderName.Calendar);
                Appointment single = new Appointment(box.Service) { Subject = "Lunch", Start = new DateTime(2026, 12, 2, 12, 0, 0) };
                single.Save(WellKnownFolderName.Calendar);
                // The method writes to Console, so each call's output is caught in its own writer,
                // and the real Console.Out is put back in finally even if a call throws.
                TextWriter console = Console.Out;
                StringWriter seriesOut = new StringWriter(), singleOut = new StringWriter();
                try
                {
                    Console.SetOut(seriesOut);
                    office365bkp.GetRelatedRecurrenceCalendarItems(box.Service, series.Id);
                    Console.SetOut(singleOut);
                    office365bkp.GetRelatedRecurrenceCalendarItems(box.Service, single.Id);
                }
                finally { Console.SetOut(console); }

                // The expected times are built with DateTime's own ToString, so the expected text
                // follows the current culture's date format.
                Assert.Contains("was on \t" + new DateTime(2026, 12, 1, 9, 0, 0) + ".", seriesOut.ToString());
                Assert.Contains("will be on \t" + new DateTime(2026, 12, 5, 9, 0, 0) + ".", seriesOut.ToString());
                // For an appointment that does not recur, the whole output is this one sentence.
                Assert.Equal("Item id must reference a calendar item that is part of a recurring series.", singleOut.ToString().Trim());
            }
        }

        [Fact]
        public void ZipWritersPickTheirArchiveSidecarAndFolderClass()
        {
            using (Mailbox box = new Mailbox())
            {
                Directory.CreateDirectory(box.SetFolder);
                // Two archives besides Destination are used: own receives the task and appointment
                // entries, and full is used to test rolling over to a numbered file.
                string own = box.Root + "/set\\own.ofl";
                office365bkp.destination_temp = box.Destination;
                byte[] content = Encoding.UTF8.GetBytes("body");

                // The optional trailing arguments become sidecars: the XML string given with .task
                // produces a .taskprop, and the attendee string given with .ics produces a
                // .attendee.
                office365bkp.writemailbytearray_original(content, "Report", ".task", own, "Tasks", "<root/>", "id-0123456789");
                office365bkp.writemailbytearray_original(content, "Review", ".ics", own, "Calendar", "Required =;ann@example.com");
                // The test expects the contact in destination_temp's archive, not in own.ofl, with
                // a .vcfprop beside the .vcf.
                office365bkp.writemailbytearray_calendar(content, "Ann", ".vcf", own, "Contacts", "<root/>");
                string full = box.Root + "/set\\full.ofl";
                // The file is grown to 524288000 bytes before any write, and the test expects both
                // messages to land in full_1.ofl.
                using (FileStream stream = File.Create(full))
                    stream.SetLength(524288000);
                office365bkp.writemailbytearray_original(content, "First", ".eml", full, "Inbox");
                office365bkp.writemailbytearray_original(content, "Second", ".eml", full, "Inbox");
                // Write_splitfld writes the folder class found in Guid_hash for the path when
                // there is one, and otherwise falls back to splitfoldercontent.
                office365bkp.Guid_hash["Inbox/Projects"] = "IPF.Task";
                office365bkp.splitfoldercontent = "IPF.Contact";
                office365bkp.Write_splitfld(box.Destination, "Inbox/Projects");
                office365bkp.Write_splitfld(box.Destination, "Inbox/Other");

                Assert.Equal(new[] { "Calendar/Review.attendee", "Calendar/Review.ics", "Tasks/Report.task", "Tasks/Report.taskprop" }, Names(own));
                Assert.Equal(new[] { "Inbox/First.eml", "Inbox/Second.eml" }, Names(box.Root + "/set\\full_1.ofl"));
                Assert.Equal(new[] { "Contacts/Ann.vcf", "Contacts/Ann.vcfprop", "Inbox/Other/fldcls.txt", "Inbox/Projects/fldcls.txt" }, Names(box.Destination));
                Dictionary<string, string> entries = Mailbox.Entries(box.Destination);
                Assert.Equal("IPF.Task", entries["Inbox/Projects/fldcls.txt"]);
                Assert.Equal("IPF.Contact", entries["Inbox/Other/fldcls.txt"]);
            }
        }

        [Fact]
        public void IniWritersJoinTheirListsWithHash()
        {
            using (Mailbox box = new Mailbox())
            {
                Directory.CreateDirectory(box.SetFolder);

                // Successive Filepath values are joined with '#'.
                office365bkp.writeiniofl(box.SetFolder, "mail.ofl");
                office365bkp.writeiniofl(box.SetFolder, "mail_1.ofl");
                // Linc keeps only each path's file name, with a leading backslash, pairs the linc
                // and metadata names with a backspace character, and joins the pairs with '#'.
                office365bkp.write_inilinc(box.SetFolder, "C:\\bk\\mail.linc", "C:\\bk\\Metadata.dat");
                office365bkp.write_inilinc(box.SetFolder, "C:\\bk\\mail.linc", "C:\\bk\\Metadata_inc_1.dat");

                Assert.Equal("mail.ofl#mail_1.ofl", box.Ini("Backup", "Filepath"));
                Assert.Equal("\\mail.linc\b\\Metadata.dat#\\mail.linc\b\\Metadata_inc_1.dat", box.Ini("Backup", "Linc"));
            }
        }

        [Fact]
        public void DeleteBackupsetRemovesReadOnlyTreeButNotShortPaths()
        {
            using (Mailbox box = new Mailbox())
            {
                // A read-only file inside a read-only directory two levels down must still be
                // removed.
                string deep = Path.Combine(box.SetFolder, "a", "b");
                Directory.CreateDirectory(deep);
                File.WriteAllText(Path.Combine(deep, "mail.ofl"), "x");
                File.SetAttributes(Path.Combine(deep, "mail.ofl"), FileAttributes.ReadOnly);
                new DirectoryInfo(deep).Attributes |= FileAttributes.ReadOnly;
                string cwd = Directory.GetCurrentDirectory();
                Directory.CreateDirectory(Path.Combine(box.Root, "abc"));

                office365bkp.DeleteBackupsetfolder(box.SetFolder);
                try
                {
                    // The current directory is switched so that "abc" resolves under Root, then
                    // restored in finally; the test expects this short relative path to be left in
                    // place.
                    Directory.SetCurrentDirectory(box.Root);
                    office365bkp.DeleteBackupsetfolder("abc");
                }
                finally { Directory.SetCurrentDirectory(cwd); }

                Assert.False(Directory.Exists(box.SetFolder));
                Assert.True(Directory.Exists(Path.Combine(box.Root, "abc")));
            }
        }

        /// <summary>
        /// Each row gives whether backup.ini exists, whether the archive exists, the Count value,
        /// and then the expected status and archive path. Only the row with both files and a
        /// numeric Count under 15 is incremental, and there zipfile becomes mail_inc_3.ofl beside
        /// the destination; every other row leaves zipfile equal to dstzip.
        /// </summary>
        [Theory]
        [InlineData(false, false, null, "FULL_BACKUP", null)]
        [InlineData(true, false, "3", "FULL_BACKUP", null)]
        [InlineData(true, true, "15", "FULL_BACKUP", null)]
        [InlineData(true, true, "3", "INC_BACKUP", "/set\\mail_inc_3.ofl")]
        [InlineData(true, true, "three", "FULL_BACKUP", null)]
        public void StatusIsIncrementalOnlyForANumberedCountBelow15(bool ini, bool archive, string count, string status, string zip)
        {
            using (Mailbox box = new Mailbox())
            {
                Directory.CreateDirectory(box.SetFolder);
                if (ini)
                    File.WriteAllText(box.SetFolder + "/backup.ini", "[Backup]\r\nCount=" + count + "\r\n");
                if (archive)
                    File.WriteAllText(box.Destination, "zip");
                // zipfile starts as "unset", so a row that expects the destination shows that
                // checkforstatus assigned it.
                string dstzip = box.Destination, zipfile = "unset", result = "";

                office365bkp.checkforstatus(box.SetFolder + "/backup.ini", ref dstzip, ref zipfile, ref result);

                Assert.Equal(status, result);
                Assert.Equal(zip == null ? box.Destination : box.Root + zip, zipfile);
            }
        }

        /// <summary>
        /// Posts and distribution lists get a suffix after .eml; any other class name is put before
        /// .eml exactly as given.
        /// </summary>
        [Theory]
        [InlineData("IPM.Post", "Inbox/Subject.eml.post")]
        [InlineData("IPM.DistList", "Inbox/Subject.eml.distlist")]
        [InlineData("X", "Inbox/Subject.X.eml")]
        public void ExtraMailExtensionFollowsTheClass(string itemClass, string name)
        {
            using (Mailbox box = new Mailbox())
                Assert.Equal(name, ExportOne(box, itemClass));
        }

        /// <summary>
        /// The meeting extension follows the last part of the class, except that a forwarded
        /// notification is saved as a request; task-request responses put their kind before
        /// .taskrequest.
        /// </summary>
        [Theory]
        [InlineData("IPM.Schedule.Meeting.Request", "Inbox/Subject.request.meeting")]
        [InlineData("IPM.Schedule.Meeting.Canceled", "Inbox/Subject.canceled.meeting")]
        [InlineData("IPM.Schedule.Meeting.Resp.Pos", "Inbox/Subject.pos.meeting")]
        [InlineData("IPM.Schedule.Meeting.Resp.Neg", "Inbox/Subject.neg.meeting")]
        [InlineData("IPM.Schedule.Meeting.Resp.Tent", "Inbox/Subject.tent.meeting")]
        [InlineData("IPM.Schedule.Meeting.Notification.Forward", "Inbox/Subject.request.meeting")]
        [InlineData("IPM.TaskRequest", "Inbox/Subject.taskrequest")]
        [InlineData("IPM.TaskRequest.Accept", "Inbox/Subject.accept.taskrequest")]
        [InlineData("IPM.TaskRequest.Decline", "Inbox/Subject.decline.taskrequest")]
        [InlineData("IPM.TaskRequest.Update", "Inbox/Subject.update.taskrequest")]
        public void MeetingAndTaskRequestExtensionsFollowTheClass(string itemClass, string name)
        {
            using (Mailbox box = new Mailbox())
                Assert.Equal(name, ExportOne(box, itemClass));
        }
    }
}
