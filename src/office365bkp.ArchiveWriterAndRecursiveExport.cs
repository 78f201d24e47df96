/*
 * Writes Exchange mailbox items and folder markers into a zip archive and walks the mailbox folder
 * tree to feed them. The two recursive exporters page through a folder's items 100 at a time and
 * bind each page in one batch call. They send each item to a type-specific exporter by its item
 * class, or write it straight to the archive through writemailbytearray. They then create a folder
 * marker through write_todestination and recurse into each child folder. All methods share static
 * state, mainly the current archive path destination_temp, the Guid_hash id map, the rollover
 * counters and nErrorcount, which stops paging once it reaches nCount.
 */
using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using System.IO;
using System.Xml;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Adds one item's content to the current archive as "folderpath/subject-suffix+mailformat"
        /// and saves the archive at once. An attendee or property string longer than three
        /// characters also goes in as a sidecar entry with the same base name. Each call reopens
        /// and rewrites the archive, so every item is on disk before the next one starts. Failures
        /// are logged and never thrown to the caller, except that a full disk can end the process.
        /// </summary>
        public static void writemailbytearray(byte[] content, string subjectname, string mailformat, string destination, string folderpath,string AttendeeeString="",string itemid="")
        {
            // The suffix keeps entry names apart when two items share a subject; it stays empty if
            // building it fails, and then only the subject tells entries apart.
            string strtimenow = "";
            try
            {
                // Milliseconds since DateTime.MinValue, followed by zipcount, which counts calls
                // since the last successful save. Two saved items in the same millisecond share
                // the suffix, and the second takes the "-Extra Item" name below.
                strtimenow = (DateTime.Now - DateTime.MinValue).TotalMilliseconds.ToString() + zipcount.ToString(); }
            catch (Exception ex) { }
            // Characters that are invalid in Windows file names become spaces, so the subject can
            // serve as an entry and file name when extracted; an empty subject is left as it is.
            if (subjectname.Length > 0) {
                try
                {
                    subjectname = subjectname.Replace("|", " ");
                    subjectname = subjectname.Replace("/", " ");
                    subjectname = subjectname.Replace("\\", " ");
                    subjectname = subjectname.Replace(":", " ");
                    subjectname = subjectname.Replace("<", " ");
                    subjectname = subjectname.Replace(">", " ");
                    subjectname = subjectname.Replace("?", " ");
                    subjectname = subjectname.Replace("*", " ");
                }
                catch (Exception ex) { }

            }
            try
            {
                // Reset to 0 after each save, so it only grows across calls whose save failed.
                zipcount++;
                // Entry names use forward slashes, and one pass collapses doubled slashes, so
                // "Inbox\\Sub" and "Inbox//Sub" both become "Inbox/Sub".
                folderpath = folderpath.Replace('\\', '/');
                folderpath = folderpath.Replace("//", "/");
                // Rollover happens only in full backups and only once the current archive has
                // reached 1048576000 bytes (1000 MiB); the item being written then goes into the
                // new archive.
                if (inc_status == "FULL_BACKUP" && File.Exists(destination_temp) && new FileInfo(destination_temp).Length >= 1048576000)
                {
                    bzipdivide = true;

                    // Appends "#" and the old archive's name, taken from its last backslash, to
                    // sTotalfilepath, so that string lists every finished archive part.
                    int slashpos = destination_temp.LastIndexOf("\\");
                    if (slashpos > 0)
                    {
                        try
                        {
                            string pathname = destination_temp.Substring(slashpos);
                            sTotalfilepath = sTotalfilepath + "#" + pathname;
                        }
                        catch (Exception ex) { }
                    }
                    // New part names come from countzip: for "C:\bk\box.ofl" with countzip 1 the
                    // next part is "C:\bk\box_1.ofl" and countzip becomes 2; the next rollover
                    // cuts at the last "_" and gives "C:\bk\box_2.ofl".
                    int lastindex = destination_temp.LastIndexOf('.');
                    if (lastindex > 0)
                    {
                        if (countzip == 1)
                        {
                            destination_temp = destination_temp.Substring(0, lastindex) + "_" + countzip.ToString() + ".ofl";
                            countzip++;
                        }

                        else
                        {
                            // From the second part on, the name is cut at the last underscore to
                            // replace the previous part number; if there is none, it falls back to
                            // cutting at the extension dot.
                            lastindex = destination_temp.LastIndexOf("_");
                            if (lastindex > 0)
                            {
                                destination_temp = destination_temp.Substring(0, lastindex) + "_" + countzip.ToString() + ".ofl";
                                countzip++;
                            }
                            else
                            {
                                lastindex = destination_temp.LastIndexOf(".");
                                if (lastindex > 0)
                                {
                                    destination_temp = destination_temp.Substring(0, lastindex) + "_" + countzip.ToString() + ".ofl";
                                    countzip++;
                                }
                            }
                        }
                    }
                    // Called with the new part's path and the current folder, before any item is
                    // written to that part.
                    Write_splitfld(destination_temp, folderpath);
                }

              // DotNetZip opens the archive at this path if it exists, or starts a new one that is
              // created on Save.
              using (ZipFile zip = new ZipFile(destination_temp))
                {
                    // A value of -1 turns off DotNetZip's parallel deflate, so compression runs on
                    // the calling thread.
                    zip.ParallelDeflateThreshold = -1;
                    // Zip64 is used only when needed, so one archive part can pass the 4 GB and
                    // 65535-entry limits of plain zip.
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;

                    // Strings of three characters or fewer are treated as empty and get no sidecar
                    // entry.
                    if (AttendeeeString.Length > 3)
                    {
                        try
                        {
                            // The sidecar extension depends on the item format: ".task" gets
                            // ".taskprop", ".vcf" gets ".vcfprop", ".note" gets ".noteprop", and
                            // every other format gets ".attendee".
                            if (mailformat == ".task")
                            {
                                // DotNetZip rejects a name already present in the archive, so the
                                // catch retries with an "-Extra Item" name; if that also fails,
                                // the outer catch drops the sidecar and the main entry is still
                                // written.
                                try { zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + ".taskprop", AttendeeeString); }
                                catch(Exception ex)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + "-Extra Item.taskprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item"+ex.ToString()+ " Path" + folderpath + "/" + subjectname + "-" + strtimenow + "-taskprop");
                                }
                            }
                            else
                            {
                                if(mailformat==".vcf")
                                {
                                    try { zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + ".vcfprop", AttendeeeString); }
                                    catch (Exception ex)
                                    {
                                        zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow+"-Extra Item.vcfprop", AttendeeeString);
                                        Write_trace("Error in updating Zip with extra item" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow + "-vcfprop");
                                    }
                                }
                                else if(mailformat==".note")
                                {
                                    try { zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + ".noteprop", AttendeeeString); }
                                    catch (Exception ex)
                                    {
                                        zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + "-Extra Item.noteprop", AttendeeeString);
                                        Write_trace("Error in updating Zip with extra item" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow + "-noteprop");
                                    }
                                }
                                else
                                {
                                    try { zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + ".attendee", AttendeeeString); }
                                    catch (Exception ex)
                                    {
                                        zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + "-Extra Item.attendee", AttendeeeString);
                                        Write_trace("Error in updating Zip with extra item" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow + "-Extra Item.attendee");
                                    }
                                }
                            }
                        }
                        catch (Exception ex) { }
                    }
                    try
                    {
                        // The main entry shares its base name with the sidecar, which pairs the
                        // two by name.
                        zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + mailformat, content);
                        // The item id is recorded only when it is longer than 10 characters, keyed
                        // by the entry name, so a restore can map the archived entry back to the
                        // mailbox item; a failing Add is ignored.
                        if(itemid.Length>10)
                        {
                            try { Guid_hash.Add(folderpath + "/" + subjectname + "-" + strtimenow + mailformat, itemid); }
                            catch (Exception ex) { }
                        }
                    }
                    catch(Exception ex)
                    {
                        try
                        {
                            // On a name clash the content goes in under an "-Extra Item" name, and
                            // that name is never added to Guid_hash. When that name is taken too,
                            // the outer catch traces the item and it is not counted as saved.
                            zip.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow + "-Extra Item" + mailformat, content);
                            Write_trace("Error in updating Zip with extra item" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow + "-Extra Item" + mailformat);
                        }
                        catch (Exception ext) { throw; }
                    }
                    // Saving rewrites the archive file; a failure here reaches the outer catch,
                    // and the counters below are then not updated.
                    zip.Save();
                    // Counts only successfully saved items; zipcount restarts so the next suffix
                    // begins from 0 again.
                    zipcount = 0;
                    itemnumber++;
                    Totalitems++;
                }
            }
            catch (Exception ex)
            {
                // Out-of-disk errors are detected by matching the exception text, so they are only
                // recognized when the message is in this wording.
                if (ex.ToString().Contains("There is not enough space on the disk"))
                {
                    // The count is set to 5001 whatever it was before; if that reaches nCount the
                    // process exits with code 1, and otherwise the paging loops below compare the
                    // same count with nCount before each page.
                    nErrorcount = 5001;
                    if (nErrorcount >= office365lib.office365bkp.nCount)
                    {
                        System.Environment.Exit(1);
                    }
                    else
                    {
                        nErrorcount = 5001;
                    }
                }
                Write_trace("Error in updating Zip" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow + mailformat);
            }
        
    }

        /// <summary>
        /// Adds a directory entry and a "fldcls.txt" entry holding the folder class (such as
        /// "IPF.Note") to the current archive, and records the folder as the last one written. It
        /// always writes to destination_temp, so a folder created after a rollover lands in the
        /// newest part.
        /// </summary>
        public static void write_todestination(string destination, string filepath,string content)
        {
            try
            {
                // One pass collapses doubled slashes and TrimEnd removes every trailing slash, so
                // "Inbox//Sub/" becomes "Inbox/Sub" and the marker sits at "Inbox/Sub/fldcls.txt".
                filepath = filepath.Replace("//", "/");
                if (filepath.EndsWith("/"))
                {
                    filepath = filepath.TrimEnd('/');
                }
                Write_trace("destination_temp in write_todestination" + destination_temp);
                Write_trace("destination_temp in write_todestination" + filepath);
                // The archive is reopened and saved once per folder, just as it is per item in
                // writemailbytearray.
                using (ZipFile zip = new ZipFile(destination_temp))
                {
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;

                    // The folder also appears as an explicit directory entry, so empty mailbox
                    // folders survive in the archive.
                    zip.AddDirectoryByName(filepath);
                    zip.AddEntry(filepath + "/" + "fldcls.txt", content);
                    // These statics hold the most recently written folder and its class.
                    splitfolderpath = filepath;
                    splitfoldercontent = content;
                    // Guid_hash maps a folder path to its folder class, next to the
                    // item-name-to-id pairs; adding a path that is already there fails and is only
                    // logged.
                    try { Guid_hash.Add(filepath, content); }
                        catch(Exception ex)
                        { Write_trace("Error in adding Directory name to Guid_hash"+ex.Message); }
                    try
                    {
                        // Save errors are handled here, so a failed save does not stop the
                        // recursion that called this method.
                        zip.Save();
                    }
                    catch(Exception ex)
                    {
                        // Unlike writemailbytearray, the threshold is checked before the count is
                        // set to 5001, so the first full-disk error does not exit; it only makes
                        // the paging loops stop at their next check if 5001 reaches nCount.
                        if (ex.ToString().Contains("There is not enough space on the disk"))
                        {
                            if (nErrorcount >= office365lib.office365bkp.nCount)
                            {
                                System.Environment.Exit(1);
                            }
                            else
                            {
                                nErrorcount = 5001;
                            }
                        }
                        Write_trace("Error in write_todestination inside" + ex.ToString());
                    }
                }
            }
            catch (Exception ex) { Write_trace("Error in write_todestination1" + ex.ToString()); }
        }

        /// <summary>
        /// Exports every item in a folder, and then in its subfolders, with each item's attendees
        /// bound as well. Items are fetched in pages and bound in batches. A page whose batch
        /// cannot be bound goes to Exportonbatchfailure with the page's starting offset.
        /// </summary>
        private static void RecursiveMIMEAppointment(ref ExchangeService service, Folder Appointmentfol, string destination, string parentfolderdisplay, ref string error)
        {
            Write_trace("Entered RecursiveMIMEAppointment for folder " + parentfolderdisplay);
            // Each page holds at most 100 items; the offset moves forward below, so successive
            // FindItems calls return successive pages.
            ItemView view = new ItemView(100);

            FindItemsResults<Item> findResults = null;
            Int32 nOffset = 0;
            do
            {
                // Checked before each page, so once the shared error count reaches nCount paging
                // stops, but the child folders below are still visited.
                if (nErrorcount >= office365lib.office365bkp.nCount)
                {
                    Write_trace("nErrorcount reached breaking RecursiveMIMEAppointment");
                    break;
                }
                findResults = Appointmentfol.FindItems(view);
                
                    // Besides the MIME content, binding loads the item class used for dispatch,
                    // the subject used for entry names, and the required and optional attendees
                    // that the appointment and meeting exporters may need.
                    PropertySet propertySet = new PropertySet(ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject,AppointmentSchema.RequiredAttendees,AppointmentSchema.OptionalAttendees);
                ServiceResponseCollection<GetItemResponse> response = null;
                try 
                { 
                    // One request binds the whole page; any exception leaves response null, and
                    // the page then goes to the per-item fallback.
                    response = service.BindToItems(findResults.Select(item => item.Id), propertySet);
                }
                catch(Exception ex)
                {
                Write_trace("failed batch response"+ex.ToString());
                }
                // nOffset still holds this page's start offset, because it is updated only after
                // the page is handled.
                if (response == null)
                {
                    Write_trace("Enetred batchfailure update");
                    Write_trace("Enetred batchfailure update parentfolderdisplay"+ parentfolderdisplay);

                    Exportonbatchfailure(ref service, ref Appointmentfol, nOffset, destination, parentfolderdisplay, ref error);
                }
                else {
                    // With Warning, single responses can carry a null Item; reading its class then
                    // throws, and the per-item catch logs the error to the console and skips that
                    // item.
                    if (response.OverallResult == ServiceResult.Success || response.OverallResult == ServiceResult.Warning)
                    {
                        foreach (GetItemResponse getItemResponse in response)
                        {
                            try
                            {
                                Item item = getItemResponse.Item;
                                String itemClass = item.ItemClass;
                                // Dispatch matches substrings of the lowercased class, so
                                // subclasses such as "ipm.note.something" go to the same exporter
                                // as their base class, and the order of the checks decides which
                                // exporter wins.
                                if (itemClass.ToLower().Contains("ipm.note"))
                                {
                                    try
                                    {
                                        Exportindividualnotes(ref service, item, ref propertySet, destination, parentfolderdisplay, ref error);
                                    }
                                    catch (Exception ex)
                                    {
                                        error = ex.Message;
                                        nErrorcount++;
                                        Write_trace("Error in recursiveMIMEAppointment" + ex.ToString());
                                    }
                                }
                                else if (itemClass.ToLower().Contains("ipm.appointment"))
                                {
                                    Exportindividualappointment(ref service, item, ref propertySet, destination, parentfolderdisplay, ref error);
                                    
                                }
                                else if (itemClass.ToLower().Contains("ipm.contact"))
                                {
                                    Exportindividualcontact(ref service, item, ref propertySet, destination, parentfolderdisplay, ref error);

                                }
                                else if (itemClass.ToLower().Contains("ipm.task"))
                                {
                                    Exportindividualtask(ref service, item, ref propertySet, destination, parentfolderdisplay, ref error);

                                }
                                else if (itemClass.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    Write_trace("Entered ipm.schedule.meeting RecursiveAppointment");
                                   
                                    Exportindividualmeeting(ref service, item, ref propertySet, destination, parentfolderdisplay, itemClass, ref error);
                                    Write_trace("Exited ipm.schedule.meeting RecursiveAppointment");

                                }
            
                                else
                                {
                                    try
                                    {
                                        Write_trace("unknown item class " + itemClass.ToLower());
                                        // Unknown classes are cast to EmailMessage; if the cast
                                        // fails, the catch writes the base item's MIME content
                                        // instead, so every bound item is archived either way,
                                        // tagged with its class in the entry name.
                                        EmailMessage email = (EmailMessage)item;
                                        if (email.Subject == null)
                                            office365bkp.writemailbytearray(email.MimeContent.Content, "No subject"+itemClass.ToLower(),
                                                ".eml", destination, parentfolderdisplay, "",item.Id.UniqueId);
                                        else
                                            office365bkp.writemailbytearray(email.MimeContent.Content, email.Subject + " " + itemClass.ToLower(),
                                                ".eml", destination, parentfolderdisplay,"", item.Id.UniqueId);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure inside this fallback is not caught here; it
                                        // reaches the per-item catch, and the item is skipped.
                                        if (item.Subject == null)
                                            office365bkp.writemailbytearray(item.MimeContent.Content, "No subject" + itemClass.ToLower(),
                                               ".eml", destination, parentfolderdisplay,"", item.Id.UniqueId);
                                        else
                                            office365bkp.writemailbytearray(item.MimeContent.Content, item.Subject + " " + itemClass.ToLower(),
                                                ".eml", destination, parentfolderdisplay,"", item.Id.UniqueId);
                                        error = ex.Message;
                                        Write_trace("unknown item in recursiveMIMEAppointment");
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                Write_trace("Error in exporting an item " + ex.ToString());
                                nErrorcount++;
                                error = ex.Message;
                            }
                        }
                    }
                    // An overall Error result re-exports the whole page item by item from its
                    // start offset, even when some of its items were already written in the loop
                    // above.
                    if (response.OverallResult == ServiceResult.Error)
                    {
                        Exportonbatchfailure(ref service, ref Appointmentfol, nOffset, destination, parentfolderdisplay, ref error);
                    }
                }
                // The offset moves forward by the number of items actually returned, and paging
                // continues while the server reports more items.
                view.Offset += findResults.Items.Count;
                nOffset = view.Offset;
                Write_trace("offset movement "+ nOffset);

            } while (findResults.MoreAvailable);
                
            // Call this procedure recursively for each child Folder object.  
            foreach (Folder subFolder in Appointmentfol.FindFolders(new FolderView(Int32.MaxValue)).Folders)
            { try
                {

                    // Child paths add "/" and the display name, for example "Calendar" plus
                    // "Holidays" gives "Calendar/Holidays".
                    string subfolderdisplay = parentfolderdisplay;
                    if (!subfolderdisplay.EndsWith("/")) subfolderdisplay = subfolderdisplay + "/";
                    subfolderdisplay = subfolderdisplay + subFolder.DisplayName;

                    // If FolderClass cannot be read the class stays empty; classes of one
                    // character or fewer default to "IPF.Note", so every folder marker holds a
                    // class.
                    string folderclass = "";
                    try
                    {
                        folderclass = subFolder.FolderClass.ToString();

                    }
                    catch (Exception ex) { Write_trace("error in FolderClass " + ex.ToString()); }
                    if (folderclass.Length <= 1)
                        folderclass = "IPF.Note";


                    Write_trace("Entered backup mails for folder" + subFolder.DisplayName);

                    // The folder marker is written before the folder's items, so the archive holds
                    // the folder even when it has no items.
                    office365bkp.write_todestination(destination, subfolderdisplay, folderclass);

                    // A failure in one child folder is logged and the loop goes on with its
                    // siblings.
                    RecursiveMIMEAppointment(ref service, subFolder, destination, subfolderdisplay, ref error);
                }
                catch (Exception ex) { Write_trace("Error in recursive appointment" + ex.ToString()); }
            }
        }
        /// <summary>
        /// Exports a mail-side folder tree in the same way as RecursiveMIMEAppointment, but without
        /// binding attendees. Empty folders skip binding entirely. Meeting-exporter errors and
        /// note-exporter errors count toward nErrorcount. Every failure is logged here and nothing
        /// is thrown to the caller.
        /// </summary>
        public static void recursiveExportMAIL(ref ExchangeService service, Folder folder, string destination_folder, string parentfolderdisplay, ref string error)
        {
            try
            {

              Write_trace("Entered recursiveExportMAIL for folder " + parentfolderdisplay);
                ItemView view = new ItemView(100);
                
                FindItemsResults<Item> findResults = null;
                Int32 nOffset = 0;
                do {
                    // When the shared error count reaches nCount the item loop stops, but the
                    // child folders below are still visited.
                    if (nErrorcount >= office365lib.office365bkp.nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExportMAIL");
                        break;
                    }
                    findResults = folder.FindItems(view);
                    // A folder that reports no items ends paging before any bind call; its
                    // subfolders are still visited.
                    if (findResults.TotalCount <= 0)
                        break;
                // Only the content, subject and class are bound, so the exporters get no attendee
                // data from this path.
                PropertySet propertySet = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                        ServiceResponseCollection<GetItemResponse> response = null;
                        try
                        {
                        response = service.BindToItems(findResults.Select(item => item.Id), propertySet);

                        }catch(Exception ex)
                        {
                            Write_trace("failure of batch update:: " + ex.ToString());
                        }
                        if (response == null)
                        {
                            Write_trace("Entered batchfailure update");

                            Exportonbatchfailure(ref service, ref folder, nOffset, destination_folder, parentfolderdisplay, ref error);
                        }
                        else{
                            // Items with a null Item in a Warning response throw when their class
                            // is read, and the per-item catch below logs them and skips them.
                            if (response.OverallResult == ServiceResult.Success || response.OverallResult == ServiceResult.Warning)
                            {
                                foreach (GetItemResponse getItemResponse in response)
                                {
                                    try
                                    {
                                        Item email = getItemResponse.Item;
                                        String itemClass = email.ItemClass;
                                        // Like the appointment walk, this matches substrings of
                                        // the lowercased class, so the order of checks decides
                                        // where a class goes.
                                        if (itemClass.ToLower().Contains("ipm.stickynote"))
                                        {
                                            
                                            try
                                            {
                                                Exportindividualnotes(ref service, email, ref propertySet, destination_folder, parentfolderdisplay, ref error);
                                            }
                                            catch (Exception ex)
                                            {
                                                error = ex.Message;
                                                nErrorcount++;
                                                Write_trace("Error in recursiveExportMail " + ex.ToString());
                                            }
                                            continue;
                                        }
                                        else if (itemClass.ToLower().Contains("ipm.appointment"))
                                        {
                                            Exportindividualappointment(ref service, email, ref propertySet, destination_folder, parentfolderdisplay, ref error);

                                        }
                                        else if (itemClass.ToLower().Contains("ipm.contact"))
                                        {
                                            Exportindividualcontact(ref service, email, ref propertySet, destination_folder, parentfolderdisplay, ref error);

                                        }
                                        else if (itemClass.ToLower().Contains("ipm.task"))
                                        {
                                            Exportindividualtask(ref service, email, ref propertySet, destination_folder, parentfolderdisplay, ref error);
                                        }

                                        else
                                        {
                                            // A meeting-exporter failure is counted in
                                            // nErrorcount, unlike the appointment, contact and
                                            // task branches, whose exceptions only reach the
                                            // console catch.
                                            if (itemClass.ToLower().Contains("ipm.schedule.meeting"))
                                            {
                                                try
                                                {
                                                    Write_trace("Entered ipm.schedule.meeting RecursiveMail");

                                                    Exportindividualmeeting(ref service, email, ref propertySet, destination_folder, parentfolderdisplay, itemClass, ref error);
                                                    Write_trace("Exited ipm.schedule.meeting RecursiveMail");
                                                    continue;
                                                }
                                                catch (Exception ex)
                                                {
                                                    error = ex.Message;
                                                    nErrorcount++;
                                                    Write_trace("unknown item in recursiveExportMail" + ex.ToString());
                                                    continue;
                                                }
                                            }
                                            try
                                            {
                                                Write_trace("unknown item class " + itemClass.ToLower());
                                                // If the cast to EmailMessage fails, the catch
                                                // writes the base item's MIME content with the
                                                // lowercased class added to the subject.
                                                EmailMessage message = (EmailMessage)email;
                                                if (message.Subject == null)
                                                    office365bkp.writemailbytearray(message.MimeContent.Content, "No Subject",
                                                        ".eml", destination_folder, parentfolderdisplay, "",email.Id.UniqueId);
                                                else
                                                    office365bkp.writemailbytearray(message.MimeContent.Content, message.Subject,
                                                        ".eml", destination_folder, parentfolderdisplay, "", email.Id.UniqueId);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any failure in this second write goes to the
                                                // per-item catch, and the item is skipped.
                                                if (email.Subject == null)
                                                    office365bkp.writemailbytearray(email.MimeContent.Content, "No Subject" + itemClass.ToLower(),
                                                       ".eml", destination_folder, parentfolderdisplay, "", email.Id.UniqueId);
                                                else
                                                    office365bkp.writemailbytearray(email.MimeContent.Content, email.Subject + itemClass.ToLower(),
                                                        ".eml", destination_folder, parentfolderdisplay, "", email.Id.UniqueId);
                                                error = ex.Message;
                                                Write_trace("unknown item in recursiveExportMail" + ex.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                        Write_trace("Error in exporting an item " + ex.ToString());
                                        nErrorcount++;
                                        error = ex.Message;
                                    }
                                }
                            }
                            // An overall Error result hands the whole page, from its start offset,
                            // to the per-item fallback.
                            if (response.OverallResult == ServiceResult.Error)
                            {
                                Exportonbatchfailure(ref service, ref folder, nOffset, destination_folder, parentfolderdisplay, ref error);
                            }
                        }
                        // The offset moves by the number of items returned, so the next FindItems
                        // call continues right after this page.
                        view.Offset += findResults.Items.Count;
                        nOffset = view.Offset;
                    Write_trace("offset movement " + nOffset);

                }
                while (findResults.MoreAvailable);
                          
                // Call this procedure recursively for each child Folder object.  
                foreach (Folder subFolder in folder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {

                        // The child path is built the same way as in the appointment walk, for
                        // example "Inbox" plus "Work" gives "Inbox/Work".
                        string subfolderdisplay = parentfolderdisplay;
                        if (!subfolderdisplay.EndsWith("/"))
                            subfolderdisplay = subfolderdisplay + "/";
                        subfolderdisplay = subfolderdisplay + subFolder.DisplayName;

                        string folderclass = "";
                        try
                        {
                            folderclass = subFolder.FolderClass.ToString();

                        }
                            catch(Exception ex) { Write_trace("error in FolderClass "+ex.ToString()); }
                        // An empty or unreadable class defaults to "IPF.Note" before the marker is
                        // written.
                        if (folderclass.Length <= 1)
                            folderclass = "IPF.Note";
                        try
                        {
                            // A failing marker write is ignored, and the child folder is still
                            // exported.
                            office365bkp.write_todestination(destination_folder, subfolderdisplay, folderclass);
                        }
                        catch (Exception ex) { }
                        Write_trace("Entered backup mails for folder" + subfolderdisplay);
                        // Recursion depth follows the depth of the folder tree; each level opens
                        // its own paging loop.
                        recursiveExportMAIL(ref service, subFolder, destination_folder,subfolderdisplay, ref error);
                    }

                    catch(Exception ex)
                    {
                        Write_trace("Error in recursive folder Mail"+ex.ToString());
                    }

                        }
            }
            catch (Exception ex)
            {
                // Errors in this folder's paging or subfolder listing end the whole walk below
                // this folder; they are logged here and not passed to the caller.
                Write_trace("Error " + ex.ToString());
            }

        }
    }
}
