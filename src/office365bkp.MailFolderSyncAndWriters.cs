/*
 * Backs up a mailbox folder tree into size-limited zip archives through Exchange Web Services.
 * ExportMAILFolders resumes an incremental sync from the state stored in the ini file under the
 * folder's name. It routes every changed item by its item class to a per-type exporter, saves the
 * new sync state and then walks the subfolders. ExportMIMEAppointment instead pages through all
 * items and binds each page in one batch request. The writer methods add each item to the current
 * archive and move to a new numbered archive once the file passes a size limit. All of them rely
 * on shared static state such as zipcount, countzip, destination_temp and Guid_hash, which each
 * call reads and updates, and all progress goes to one appended trace file.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Exchange.WebServices.Data;
using Ionic.Zip;
using System.Management.Automation;
using System.Xml;
using System.Runtime.InteropServices;

namespace office365lib
{
    public partial class office365bkp
    {

        #region "ExportMAILFolders"

        /// <summary>
        /// ExportMAILFolders for mail folders
        /// </summary>
        /// <param name="service"></param>
        /// <param name="folder"></param>
        /// <param name="destination_folder"></param>
        /// <param name="error"></param>
        public static void ExportMAILFolders(ref ExchangeService service, ref Folder folder, string destination_folder, ref string error)
        {
            // Every failure below is caught and traced rather than thrown, so callers learn of
            // problems only through the trace file and, for some item exports, through the error
            // argument.
            try
            {
                string strfolder = "";

                long summ = 0;
                // These static counters are reset here for this folder and again for each
                // subfolder, so the "Items backedup" count traced after each folder starts from
                // zero.
                itemnumber = 0;
                errornumber = 0;
                string objstate = null;
                // The saved sync state is read only when destination_folder has a backslash after
                // its first character; otherwise objstate stays null and the sync below starts
                // from the beginning, returning every item in the folder.
                int pos = destination_folder.LastIndexOf('\\');
                if (pos > 0)
                {
                    strfolder = folder.DisplayName;
                    try
                    {
                        // The folder name becomes the ini key, so each '/' is replaced with the
                        // character of code 8 before the lookup; the same replacement is repeated
                        // before the state is written back, keeping the read and write keys
                        // identical. For example, "Projects/Old" becomes "Projects", that
                        // character, then "Old".
                        strfolder = strfolder.Replace('/', (char)8);
                    }
                    catch (Exception)
                    {

                    }
                    StringBuilder syncstatebuilder = new StringBuilder(2550);
                    // The Win32 call reads key strfolder from section "Sync" of inipath into a
                    // 2550-character buffer and returns the "" default when the key or the file is
                    // missing.
                    GetPrivateProfileString("Sync", strfolder, "", syncstatebuilder, 2550, inipath);
                    string outres = syncstatebuilder.ToString();
                    // A non-empty value is the opaque sync state from an earlier run, which lets
                    // EWS return only the changes made since then.
                    if (outres.Length > 0)
                    {
                        objstate = outres;

                    }
                    else
                    {
                        Write_trace("Setting sync state null  because ini returned empty");
                    }
                }


                // Declared outside the loop so that the SyncState of the batch just processed can
                // be read at the end of each pass.
                ChangeCollection<ItemChange> icc = null;



                // Each pass asks for up to 100 changes since objstate, exports them and then
                // advances objstate to the state returned with the batch; the loop ends when a
                // batch comes back empty or when no batch could be fetched.
                while (true)
                {
                    // Let's specify what properties to return in each itemchange.
                    PropertySet itemProps = new PropertySet(ItemSchema.Id, ItemSchema.ItemClass, ItemSchema.Subject);
                    icc = null;
                    try
                    {
                        // The null argument means no item ids are ignored, and the NormalItems
                        // scope leaves out associated items.
                        icc = service.SyncFolderItems(folder.Id, itemProps, null, 100, SyncFolderItemsScope.NormalItems, objstate);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("Error in SyncFolderItems for 100" + ex.ToString());
                        try
                        {
                            // When the 100-change request throws, the same request is repeated for
                            // a single change; if that also throws, icc stays null.
                            icc = service.SyncFolderItems(folder.Id, itemProps, null, 1, SyncFolderItemsScope.NormalItems, objstate);
                        }
                        catch (Exception ex2)
                        {

                            Write_trace("Error in SyncFolderItems for 1" + ex2.ToString());
                        }
                    }
                    // Null here means both requests failed; the loop ends and objstate stays
                    // at the state after the last batch that was exported.
                    if (icc == null)
                    {
                        Write_trace("error in icc == null");
                        break;
                    }
                    // An empty batch means the folder is synchronized up to objstate, which is the
                    // normal way out of the loop.
                    if (icc.Count == 0)
                        break;

                    foreach (ItemChange ic in icc)
                    {
                        // Deletions are skipped, so the archive only grows and items removed from
                        // the mailbox remain in earlier backups.
                        if (ic.ChangeType == ChangeType.Delete)
                            continue;

                        try
                        {
                            if (ic.ChangeType == ChangeType.ReadFlagChange)
                            {
                                Write_trace("Read flag changes " + (ic.Item == null ? "" : ic.Item.Subject));
                            }

                            // A change that carries no item is skipped without export.
                            Item eitem = ic.Item;

                            if (eitem == null)
                                continue;

                            // The item class decides the exporter. Matching uses lower-cased
                            // substrings tested in this order, and the first branch whose text
                            // appears wins; for example "IPM.Note.SMIME" goes to
                            // ExportindividualMail because it contains "ipm.note", and a class
                            // matching none of the branches goes to extramail.
                            string itemclass = eitem.ItemClass;


                            // Sticky notes are handled first and end with continue. An exception
                            // here raises nErrorcount and sets error instead of reaching the
                            // per-item catch below.
                            if (itemclass.ToLower().Contains("ipm.stickynote"))
                            {
                                try
                                {
                                    // itemProps is passed by ref and is reset only at the top of
                                    // the while loop, so this set, and the one chosen in the
                                    // contact branch, stays in effect for the remaining items of
                                    // the same batch.
                                    itemProps = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject, ItemSchema.ItemClass);
                                    Exportindividualnotes(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, ref error);
                                }
                                catch (Exception ex)
                                {
                                    nErrorcount++;
                                    error = ex.Message;
                                }
                                continue;
                            }

                            // The appointment, task, mail, meeting and fallback branches receive
                            // the property set as it currently stands, together with the folder's
                            // display name.
                            if (itemclass.ToLower().Contains("ipm.appointment"))
                            {
                                Exportindividualappointment(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, ref error);

                            }

                            //Contact backup
                            else if (itemclass.ToLower().Contains("ipm.contact"))
                            {



                                itemProps = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                                Exportindividualcontact(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, ref error);

                            }

                            //Task backup
                            else if (itemclass.ToLower().Contains("ipm.task") && !itemclass.ToLower().Contains("ipm.taskrequest"))
                            {
                                Exportindividualtask(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, ref error);

                            }

                            //email and eml file does not have difference. 

                            else if (itemclass.ToLower().Contains("ipm.note"))
                            {

                                ExportindividualMail(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, ref error);


                            }


                            //Calendar Meeting Appointment
                            else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                            {
                                Write_trace("Entered ipm.schedule.meeting in Appointment");
                                Exportindividualmeeting(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, itemclass, ref error);


                            }

                            //Tasks and deligate tasks
                            else if (itemclass.ToLower().Contains("ipm.taskrequest"))
                            {

                                Write_trace("Entered ipm.taskrequest in Appointment");

                                Exportindividualtaskrequest(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, itemclass, ref error);

                            }
                            else
                            {
                                Write_trace("Entered extramail");

                                extramail(ref service, eitem, ref itemProps, destination_folder, folder.DisplayName, ref error);

                            }



                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is traced and the loop moves on to the next
                            // change, so one bad item does not stop the folder.
                            Write_trace("Error in ExportMailFolder inside getresponse " + ex.Message);
                        }



                    }
                    try
                    {
                        // summ is a running total of the changes fetched, including skipped
                        // deletions, and is used only for this trace line; after batches of 100
                        // and 37 it logs 100 and then 137.
                        summ = icc.Count + summ;
                        Write_trace("Folder offset movement " + summ.ToString());
                    }
                    catch (Exception)
                    {


                    }
                    // Advancing the state is what moves the sync forward; with the same objstate
                    // the next request would return the same batch again and the loop would not
                    // end.
                    objstate = icc.SyncState;



                }






                int pos1 = destination_folder.LastIndexOf('\\');
                strfolder = folder.DisplayName;
                try
                {
                    strfolder = strfolder.Replace('/', (char)8);
                }
                catch (Exception)
                {

                }
                // When the loop stopped because a fetch failed, objstate holds the state after the
                // last batch that was exported, so the next run resumes from there. A folder that
                // never had or produced a state gets no entry and is read in full on the next run,
                // as does one whose destination has no backslash, like the read at the top.
                if (objstate != null && pos1 > 0)
                {
                    Write_trace("Sync state update folder " + folder.DisplayName);
                    // The state is written under the same key derived above, so the lookup at the
                    // top of this method finds it on the next run.
                    WritePrivateProfileString("Sync", strfolder, objstate, inipath);
                }
                else
                {
                    Write_trace("Sync state update NULL for folder " + folder.DisplayName);
                }

                Write_trace("Items backedup " + itemnumber.ToString());
                Write_trace("Completed backup of folder " + folder.DisplayName);

                // All direct subfolders are requested in one view, and each is exported through
                // recursiveExportFolders with a path built from this folder's name.
                foreach (Folder f in folder.FindFolders(new FolderView(int.MaxValue)).Folders)
                {
                    itemnumber = 0;
                    errornumber = 0;
                    try
                    {
                        string folderclass = "";
                        // FolderClass is read in its own try so that a missing class does not skip
                        // the subfolder; an empty or one-character class falls back to "IPF.Note",
                        // the mail folder class.
                        try
                        {
                            folderclass = f.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        if (folderclass.Length <= 1)
                        {
                            folderclass = "IPF.Note";
                        }
                        // The path is the parent's display name, a slash and the subfolder's name,
                        // for example "Inbox/Projects"; it is passed to write_todestination before
                        // the subfolder's items are exported.
                        string tempfolder = folder.DisplayName + "/" + f.DisplayName;

                        Write_trace("Entered backup mails for folder" + tempfolder);

                        write_todestination(destination_folder, tempfolder, folderclass);

                        recursiveExportFolders(ref service, f, destination_folder, tempfolder, ref error);

                        Write_trace("Items backedup " + itemnumber.ToString());
                        Write_trace("Completed backup of folder " + tempfolder);


                    }
                    catch (Exception ex)
                    {
                        // A failing subfolder is traced, and the remaining subfolders are still
                        // processed.
                        Write_trace("error in subfolders ExportMail " + ex.ToString());

                    }
                }

            }
            catch (Exception ex)
            {

                // Anything not caught inside, such as a failure while listing subfolders, ends the
                // whole method here after tracing; the sync state may already have been saved by
                // then.
                Write_trace("Error " + ex.ToString());
            }

        }

        /// <summary>
        /// Prints details of the recurring series that an appointment belongs to. It binds the item
        /// to learn its type, rebinds to the series master with the occurrence properties, and
        /// writes the first and last occurrence, the modified and deleted counts and occurrence 1
        /// to the console. It only reads from the service and exports nothing.
        /// </summary>
        public static void GetRelatedRecurrenceCalendarItems(ExchangeService service, ItemId itemId)
        {
            //find the original master for this recurring series

            Appointment origApp = Appointment.Bind(service, itemId,
                new PropertySet(AppointmentSchema.AppointmentType));

            //create an appointment that will be used for binding to either the single appointment
            //or the master recurrence
            Microsoft.Exchange.WebServices.Data.Appointment recurringMaster = new Microsoft.Exchange.WebServices.Data.Appointment(service);

            // Create a Property set of properties that we want to get for single occurrences and for recurring series', respectively
            PropertySet SinglePS = new PropertySet(AppointmentSchema.AppointmentType,
                                                  ItemSchema.Subject,
                                                  AppointmentSchema.FirstOccurrence,
                                                  AppointmentSchema.LastOccurrence,
                                                  AppointmentSchema.ModifiedOccurrences,
                                                  AppointmentSchema.Recurrence,
                                                  AppointmentSchema.DeletedOccurrences);

            // The first bind loads only AppointmentType, which is enough to choose how to reach
            // the master. A master is rebound directly, an occurrence or exception is bound
            // through BindToRecurringMaster, and a single appointment ends the method with a
            // console message.
            switch (origApp.AppointmentType)
            {
                case AppointmentType.RecurringMaster:
                    //if we bind to the master recurrence, we can use it as is, since it already contains the associated information we need 
                    recurringMaster = Appointment.Bind(service, itemId, SinglePS);
                    break;

                case AppointmentType.Single:
                    //if we bind a single appointment we dont need to do anything
                    Console.WriteLine("Item id must reference a calendar item that is part of a recurring series.");
                    return;

                case AppointmentType.Occurrence:
                    //if we bind an occurrence we bind to its recurring master
                    recurringMaster = Appointment.BindToRecurringMaster(service, itemId, SinglePS);
                    break;

                case AppointmentType.Exception:
                    //if we bind to the exception occurrence, we bind to its recurring master
                    recurringMaster = Appointment.BindToRecurringMaster(service, itemId, SinglePS);
                    break;

            }

            {
                //retrieve start and end times
                DateTime start = recurringMaster.FirstOccurrence.Start;
                // FirstOccurrence and LastOccurrence are loaded by SinglePS and give the starts of
                // the series' first and last occurrences.
                DateTime end = recurringMaster.LastOccurrence.Start;

                //print out series info
                Console.WriteLine("Information for the {0} recurring series:", recurringMaster.Subject);
                Console.WriteLine("The start time for the first appointment with id \t{0} was on \t{1}.", recurringMaster.FirstOccurrence.ItemId.ToString().Substring(144), recurringMaster.FirstOccurrence.Start.ToString());
                Console.WriteLine("The start time for the last appointment with id \t{0} will be on \t{1}.",
                                  recurringMaster.LastOccurrence.ItemId.ToString().Substring(144), recurringMaster.LastOccurrence.Start.ToString());
                // ModifiedOccurrences and DeletedOccurrences are null when the series has none, so
                // "no" is printed instead of a count.
                Console.WriteLine("There are {0} modified occurrences and {1} deleted occurrences.", recurringMaster.ModifiedOccurrences == null ? "no" :
                                  recurringMaster.ModifiedOccurrences.Count.ToString(), recurringMaster.DeletedOccurrences == null ? "no" : recurringMaster.DeletedOccurrences.Count.ToString());

                //use BindToOccurrence to look at this occurrence outside of the context of its recurrence series
                Microsoft.Exchange.WebServices.Data.Appointment app = Appointment.BindToOccurrence(service, recurringMaster.Id, 1,
                    new PropertySet(AppointmentSchema.AppointmentType, AppointmentSchema.Start)
                    );

                // BindToOccurrence counts occurrences from 1, so index 1 is the first occurrence
                // and its start is compared with FirstOccurrence.Start.
                Console.WriteLine("Compare the start times for a recurring master's first occurrence and the occurrence found at index 1 using the BindToOccurrence method:");
                Console.WriteLine("The appointment at index 1 has a start time of\t\t\t\t {0}\nWhich matches that of the first occurrence on the recurring master: \t {1}",
                                  app.Start.ToString(), recurringMaster.FirstOccurrence.Start.ToString());
            }

            }


        /// <summary>
        /// Exports every item of a folder and then of its subfolders by paging. Each page of up to
        /// 100 item ids is bound in one batch request with MIME content and attendees, and each
        /// item is routed by class to an exporter. If the batch request throws or reports an
        /// overall error, the page is handed to Exportonbatchfailure together with the page offset.
        /// </summary>
        private static void ExportMIMEAppointment(ref ExchangeService service, string destination, ref Folder folderid, ref string error)
        {
            // The rebound folder supplies the DisplayName used for paths and is the folder whose
            // subfolders are listed at the end.
            Folder ofolder = Folder.Bind(service, folderid.Id);
            int offset = 0;
            ItemView view = new ItemView(100);
            FindItemsResults<Item> finditems = null;

            do
            {

                // Paging stops once the shared error counter nErrorcount reaches nCount; the
                // subfolder pass below still runs.
                if (nErrorcount >= nCount)
                {
                    Write_trace("nErrorcount reached breaking ExportMIMEAppointment");
                    break;
                }

                // view.Offset advances at the end of each pass, so each call returns the next
                // page; for 250 items the offsets are 0, 100 and 200, and MoreAvailable is false
                // after the third page.
                finditems = folderid.FindItems(view);
                // An empty folder ends paging at once.
                if (finditems.TotalCount <= 0)
                {
                    break;
                }

                // Identify the properties to retrieve.
                PropertySet itemProperties = new PropertySet(ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject, AppointmentSchema.RequiredAttendees, AppointmentSchema.OptionalAttendees);

                ServiceResponseCollection<GetItemResponse> itemResponses = null;
                try
                {
                    // BindToItems fetches every id of the page in a single request and returns one
                    // response per id; a thrown exception leaves itemResponses null.
                    itemResponses = service.BindToItems(finditems.Select(item => item.Id), itemProperties);
                }
                catch (Exception ex)
                {
                    Write_trace("batch update failed" + ex.Message);
                }
                // offset is the starting index of the current page, 0 for the first page and 100
                // for the second, and is passed along when the batch path fails.
                if (itemResponses == null)
                {
                    Exportonbatchfailure(ref service, ref folderid, offset, destination, ofolder.DisplayName, ref error);
                }
                // Check for the overall success of the individual responses.
                else if (itemResponses.OverallResult == ServiceResult.Success || itemResponses.OverallResult == ServiceResult.Warning)
                {
                    // Warning is accepted along with Success, so a page where only some items
                    // failed is still exported item by item; a failure on one item is printed,
                    // traced and counted, and the loop continues.
                    foreach (GetItemResponse getItemResponse in itemResponses)
                    {
                        try
                        {
                            Item eitem = getItemResponse.Item;
                            string itemclass = eitem.ItemClass;

                            // Routing here differs from ExportMAILFolders: classes containing
                            // "ipm.note" go to Exportindividualnotes, and "IPM.StickyNote", which
                            // does not contain "ipm.note", reaches the unknown-class branch.
                            if (itemclass.ToLower().Contains("ipm.note"))
                            {

                                Exportindividualnotes(ref service, eitem, ref itemProperties, destination, ofolder.DisplayName, ref error);

                            }

                            else if (itemclass.ToLower().Contains("ipm.appointment"))
                            {

                                Exportindividualappointment(ref service, eitem, ref itemProperties, destination, ofolder.DisplayName, ref error);
                            }

                            //Contact backup
                            else if (itemclass.ToLower().Contains("ipm.contact"))
                            {

                                Exportindividualcontact(ref service, eitem, ref itemProperties, destination, ofolder.DisplayName, ref error);
                            }

                            //Task backup
                            else if (itemclass.ToLower().Contains("ipm.task"))
                            {

                                Exportindividualtask(ref service, eitem, ref itemProperties, destination, ofolder.DisplayName, ref error);
                            }

                            //Calendar Meeting Appointment
                            else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                            {
                                Write_trace("Entered ipm.schedule.meeting in Appointment");
                                Exportindividualmeeting(ref service, eitem, ref itemProperties, destination, ofolder.DisplayName, itemclass, ref error);

                            }
                            else
                            {
                                try
                                {
                                    Write_trace("unknown item class " + itemclass.ToLower());

                                    // Unmatched classes are first treated as email messages and
                                    // written as .eml, with "No Subject" when the subject is null;
                                    // the cast throws for items that are not EmailMessage, which
                                    // sends them to the catch below.
                                    EmailMessage message = (EmailMessage)eitem;
                                    if (message.Subject == null)
                                        writemailbytearray(message.MimeContent.Content, "No Subject", ".eml", destination, ofolder.DisplayName, "", eitem.Id.UniqueId);
                                    else
                                        writemailbytearray(message.MimeContent.Content, message.Subject, ".eml", destination, ofolder.DisplayName, "", eitem.Id.UniqueId);
                                }
                                catch (Exception ex)
                                {

                                    // For items that are not messages, the generic item's MIME
                                    // content is still written as .eml with the lower-cased class
                                    // appended to the subject, so subject "Minutes" with class
                                    // "IPM.Custom" gives "Minutes ipm.custom". error takes the
                                    // cast's message, and if this write throws, the per-item catch
                                    // handles it.
                                    if (eitem.Subject == null)
                                        writemailbytearray(eitem.MimeContent.Content, "No subject " + itemclass.ToLower(), ".eml", destination, folderid.DisplayName, "", eitem.Id.UniqueId);
                                    else
                                        writemailbytearray(eitem.MimeContent.Content, eitem.Subject + " " + itemclass.ToLower(), ".eml", destination, folderid.DisplayName, "", eitem.Id.UniqueId);
                                    error = ex.Message;
                                    Write_trace("unknown item in exportmimeappoint" + ex.ToString());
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
                else if (itemResponses.OverallResult == ServiceResult.Error)
                {
                    // Some kind of error occurred while processing the item responses.
                    Exportonbatchfailure(ref service, ref folderid, offset, destination, ofolder.DisplayName, ref error);
                }



                // The offset advances by the number of items actually returned rather than by 100,
                // so a short final page ends at the true item count; offset copies it for the
                // trace and for the next batch-failure call.
                view.Offset = view.Offset + finditems.Items.Count;
                offset = view.Offset;

                Write_trace("offset movement " + offset.ToString());
            }
            while (finditems.MoreAvailable == true);

            //exportmime for subfolders


            // Iterate through the subfolders
            foreach (Folder f in ofolder.FindFolders(new FolderView(int.MaxValue)).Folders)
            {

                // Subfolders get the same class default as in ExportMAILFolders and are exported
                // by RecursiveMIMEAppointment with a "Parent/Child" path; a failing subfolder is
                // traced and skipped.
                try
                {
                    string tempfolder = ofolder.DisplayName + "/" + f.DisplayName;



                    string folderclass = "";
                    try
                    {
                        folderclass = f.FolderClass.ToString();
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in FolderClass " + ex.ToString());
                    }
                    if (folderclass.Length <= 1)
                    {
                        folderclass = "IPF.Note";
                    }
                    write_todestination(destination, tempfolder, folderclass);
                    Write_trace("Entered backup mails for folder" + tempfolder);
                    RecursiveMIMEAppointment(ref service, f, destination, tempfolder, ref error);

                }
                catch (Exception ex)
                {
                    Write_trace("error in subfolders Appointment " + ex.ToString());

                }
            }
        }


        /// <summary>
        /// Write in trace files
        /// </summary>
        /// <param name="tracecontent"></param>
        public static void writetrace(string tracecontent)
        {
            // writetrace and Write_trace write identical lines to the same file. The directory is
            // filepath_trace, or the folder of the running assembly when that is empty. A fixed
            // subfolder is created if needed and the line is appended as "MM/dd/yyyy H:mm ::
            // text". Any failure, including a null filepath_trace, is swallowed, so tracing never
            // interrupts a backup.
            try
            {
                string filepath = "";
                if (filepath_trace.Length <= 0)
                    filepath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                else
                    filepath = filepath_trace;
                System.IO.Directory.CreateDirectory(filepath + "\\LANRONOR");
                // The file is opened in append mode and closed after each line, so lines already
                // written survive if the process stops. Timestamps have minute resolution, so many
                // lines can share one time.
                System.IO.StreamWriter objstrmwriter = new StreamWriter(filepath + "\\LANRONOR\\ObdaRa.txt", true);
                if (objstrmwriter != null)
                {
                    DateTime dt1 = System.DateTime.Now;
                    string dt = dt1.ToString("MM/dd/yyyy H:mm");
                    objstrmwriter.WriteLine(dt + " :: " + tracecontent);
                    objstrmwriter.Close();
                }
            }
            catch (Exception)
            {
            }


        }


        /// <summary>
        /// Write_trace in trace files
        /// </summary>
        /// <param name="content"></param>
        public static void Write_trace(string content)
        {

            // Same behaviour as writetrace under the name the export code calls. Because the file
            // is reopened for every message, tracing costs one open and close per line.
            try
            {
                string filepath = "";
                if (filepath_trace.Length <= 0)
                    filepath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                else
                    filepath = filepath_trace;
                System.IO.Directory.CreateDirectory(filepath + "\\LANRONOR");
                System.IO.StreamWriter objstrmwriter = new StreamWriter(filepath + "\\LANRONOR\\ObdaRa.txt", true);
                if (objstrmwriter != null)
                {
                    DateTime dt1 = System.DateTime.Now;
                    string dt = dt1.ToString("MM/dd/yyyy H:mm");
                    objstrmwriter.WriteLine(dt + " :: " + content);
                    objstrmwriter.Close();
                }
            }
            catch (Exception)
            {

            }






        }

        /// <summary>
        /// Initialise zip file for Calendar and Mail backup
        /// </summary>
        /// <param name="file"></param>
        /// <param name="destination"></param>
        public static void initialisezip(ref ZipFile file, string destination)
        {

            // Replaces the caller's reference with a ZipFile for destination; DotNetZip reads the
            // archive if the file exists and otherwise creates it on the first Save. Parallel
            // deflate is turned off (-1), output is not split into segments (0), and Zip64 is used
            // only when sizes or counts require it. On failure the error is traced and file keeps
            // its previous value.
            try
            {

                file = new ZipFile(destination);
                file.ParallelDeflateThreshold = -1;
                file.MaxOutputSegmentSize = 0;
                file.UseZip64WhenSaving = Zip64Option.AsNecessary;

            }
            catch (Exception ex)
            {
                Write_trace("Error " + ex.ToString());
            }
        }


        /// <summary>
        /// Write item content into the zip file
        /// </summary>
        /// <param name="content"></param>
        /// <param name="subjectname"></param>
        /// <param name="mailformat"></param>
        /// <param name="destination"></param>
        /// <param name="folderpath"></param>
        /// <param name="AttendeeeString"></param>
        /// <param name="itemid"></param>
        public static void writemailbytearray_original(byte[] content, string subjectname, string mailformat, string destination, string folderpath, string AttendeeeString = "", string itemid = "")
        {

            string strtimenow = "";
            try
            {
                // The entry-name suffix is the milliseconds since DateTime.MinValue followed by
                // zipcount, and it keeps entries with equal subjects apart. TotalMilliseconds can
                // carry a fraction, so the suffix may contain a dot. zipcount is 0 after every
                // successful save, so "0" is normally appended; it is larger only when earlier
                // calls stopped before Save.
                strtimenow = (System.DateTime.Now - System.DateTime.MinValue).TotalMilliseconds.ToString() + zipcount.ToString();
            }
            catch (Exception)
            {

            }
            try
            {
                // zipcount is incremented before the archive work and reset only after Save, so a
                // call that fails partway leaves it raised and the next name gets a different
                // suffix.
                zipcount++;
                // Backslashes become forward slashes and doubled slashes are collapsed once,
                // turning "Inbox\Projects" into the entry path "Inbox/Projects".
                folderpath = folderpath.Replace('\\', '/');
                folderpath = folderpath.Replace("//", "/");
                FileInfo fileinfo1 = new FileInfo(destination);

                // Once the archive reaches 524,288,000 bytes (500 × 1024 × 1024), the item goes to
                // the archive named from destination without its extension, "_", countzip and
                // ".ofl"; with countzip 3, "D:\bk\mail.ofl" becomes "D:\bk\mail_3.ofl", and
                // countzip moves on to 4 only once that archive is full too.
                if (File.Exists(destination) && (fileinfo1.Length >= 524288000))
                {
                    int lastindex = destination.LastIndexOf('.');
                    if (lastindex > 0)
                    {
                        string startpath = destination.Substring(0, lastindex);
                        destination = startpath + "_" + countzip.ToString() + ".ofl";
                        if (File.Exists(destination) && new FileInfo(destination).Length >= 524288000)
                        {
                            countzip++;
                            destination = startpath + "_" + countzip.ToString() + ".ofl";
                        }
                    }
                }



                // Every call opens the archive, adds this item's entries and saves, so the zip is
                // rewritten once per item.
                using (ZipFile file = new ZipFile(destination))
                {
                    file.ParallelDeflateThreshold = -1;
                    file.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    // Extra metadata is stored only when AttendeeeString is longer than three
                    // characters: as ".taskprop" for the ".task" format and as ".attendee" for
                    // everything else. The entry is named like the item entry so the two can be
                    // paired.
                    if (AttendeeeString.Length > 3)
                    {
                        try
                        {
                            if (mailformat == ".task")
                            {
                                try
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + ".taskprop", AttendeeeString);

                                }
                                catch (Exception exown)
                                {

                                    // If AddEntry throws, for example because an entry of that
                                    // name already exists, the same text is retried under a name
                                    // ending in "-Extra Item" and the failure is traced.
                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.taskprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + exown.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-taskprop.attendee");
                                }
                            }
                            else
                            {
                                try
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + ".attendee", AttendeeeString);

                                }
                                catch (Exception exown)
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.attendee", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + exown.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.attendee");
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                    try
                    {
                        // The item itself is stored as folderpath, "/", the subject, "-", the
                        // suffix and then mailformat, for example "Inbox/Hello-" followed by the
                        // suffix and ".eml".
                        file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + mailformat, content);
                        // Only item ids longer than ten characters are recorded; Guid_hash maps
                        // the entry name to the item id, and an exception from Add is ignored.
                        if (itemid.Length > 10)
                        {
                            try
                            {
                                Guid_hash.Add(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + mailformat, itemid);
                            }
                            catch (Exception)
                            {

                            }

                        }
                    }
                    catch (Exception ex)
                    {

                        try
                        {
                            // The item is retried under a "-Extra Item" name. If that also throws,
                            // the archive is not saved and the outer catch traces the entry.
                            file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item" + mailformat, content);
                            Write_trace("Error in updating Zip with extra item" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item" + mailformat);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }

                    // Save writes the archive to disk, and zipcount returns to 0 only after a
                    // successful save. An exception while opening or saving is traced together
                    // with the intended entry path.
                    file.Save();
                    zipcount = 0;


                }
            }
            catch (Exception ex)
            {

                Write_trace("Error in updating Zip" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + mailformat);


            }

        }

        /// <summary>
        /// Append backup file name to the ini file
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="countfile"></param>
        public static void writeiniofl(string destination, string countfile)
        {
            // Keeps a '#'-joined list of archive file names in the Filepath key of section Backup
            // in backup.ini under destination. An existing "mail.ofl" plus countfile "mail_1.ofl"
            // gives "mail.ofl#mail_1.ofl", and a missing or empty key gives just countfile. Errors
            // are ignored.
            try
            {
                StringBuilder inibuilder = new StringBuilder(2550);
                GetPrivateProfileString("Backup", "Filepath", "", inibuilder, 2550, destination + "\\backup.ini");
                string outres = inibuilder.ToString();
                if (outres.Length > 0)
                {
                    outres = outres + "#" + countfile;

                }
                else
                {
                    outres = countfile;
                }
                // WritePrivateProfileString creates the file and section when they are missing and
                // replaces the whole key with the new list.
                WritePrivateProfileString("Backup", "Filepath", outres, destination + "\\backup.ini");
            }
            catch (Exception)
            {


            }

        }

        /// <summary>
        /// Write mail OFL
        /// </summary>
        /// <param name="content"></param>
        /// <param name="subjectname"></param>
        /// <param name="mailformat"></param>
        /// <param name="destination"></param>
        /// <param name="folderpath"></param>
        /// <param name="AttendeeeString"></param>
        /// <param name="itemid"></param>
        public static void writemailbytearray_calendar(byte[] content, string subjectname, string mailformat, string destination, string folderpath, string AttendeeeString = "", string itemid = "")
        {

            // Uses the same entry naming, metadata and retry rules as writemailbytearray_original,
            // but works on the shared destination_temp rather than its destination argument. It
            // also stores ".vcfprop" metadata for the ".vcf" format, records finished archive
            // names in sTotalfilepath and counts saved items in Totalitems.
            string strtimenow = "";
            try
            {
                strtimenow = (System.DateTime.Now - System.DateTime.MinValue).TotalMilliseconds.ToString() + zipcount.ToString();
            }
            catch (Exception)
            {

            }
            try
            {
                zipcount++;
                folderpath = folderpath.Replace('\\', '/');
                folderpath = folderpath.Replace("//", "/");
                // destination_temp persists across calls, so a switch to a new split archive made
                // here holds for all later items.
                FileInfo fileinfo1 = new FileInfo(destination_temp);


                // The split threshold here is 1024 × 1024 × 1000 = 1,048,576,000 bytes; reaching
                // it sets bzipdivide and moves on to the next numbered archive.
                if (File.Exists(destination_temp) && (fileinfo1.Length >= (1024 * 1024 * 1000)))
                {
                    bzipdivide = true;
                    // The full archive's name, from its last backslash on, is appended to
                    // sTotalfilepath after '#', so "D:\bk\mail.ofl" adds "#\mail.ofl".
                    int pos = destination_temp.LastIndexOf("\\");
                    if (pos > 0)
                    {
                        try
                        {
                            string pathname = destination_temp.Substring(pos);
                            sTotalfilepath = sTotalfilepath + "#" + pathname;
                        }
                        catch (Exception)
                        {

                        }
                    }
                    int lastindex = destination_temp.LastIndexOf('.');
                    if (lastindex > 0)
                    {
                        // With countzip 1 the extension is replaced, so "D:\bk\mail.ofl" becomes
                        // "D:\bk\mail_1.ofl". After that the text from the last "_" on is
                        // replaced, so "D:\bk\mail_1.ofl" becomes "D:\bk\mail_2.ofl". The '.'
                        // fallback applies only when the path has no underscore, and each rename
                        // raises countzip by one.
                        if (countzip == 1)
                        {

                            destination_temp = destination_temp.Substring(0, lastindex) + "_" + countzip.ToString() + ".ofl";
                            countzip++;
                        }
                        else
                        {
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
                }



                using (ZipFile file = new ZipFile(destination_temp))
                {
                    file.ParallelDeflateThreshold = -1;
                    file.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    // Metadata follows writemailbytearray_original with one added case: the ".vcf"
                    // format stores it as ".vcfprop".
                    if (AttendeeeString.Length > 3)
                    {
                        try
                        {
                            if (mailformat == ".task")
                            {
                                try
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + ".taskprop", AttendeeeString);

                                }
                                catch (Exception exown)
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.taskprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + exown.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-taskprop");
                                }
                            }
                            else if (mailformat == ".vcf")
                            {
                                try
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + ".vcfprop", AttendeeeString);

                                }
                                catch (Exception exown)
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.vcfprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + exown.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-vcfprop");
                                }
                            }
                            else
                            {
                                try
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + ".attendee", AttendeeeString);

                                }
                                catch (Exception exown)
                                {

                                    file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.attendee", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + exown.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item.attendee");
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                    try
                    {
                        file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + mailformat, content);
                        if (itemid.Length > 10)
                        {
                            try
                            {
                                Guid_hash.Add(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + mailformat, itemid);
                            }
                            catch (Exception)
                            {

                            }

                        }
                    }
                    catch (Exception ex)
                    {

                        try
                        {
                            file.AddEntry(folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item" + mailformat, content);
                            Write_trace("Error in updating Zip with extra item" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + "-Extra Item" + mailformat);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    // Totalitems counts only items whose archive was saved, because an exception
                    // before this point skips the increment.
                    file.Save();
                    zipcount = 0;
                    Totalitems++;

                }
            }
            catch (Exception ex)
            {

                Write_trace("Error in updating Zip" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + strtimenow.ToString() + mailformat);


            }


        }

        /// <summary>
        /// Folder split marker in split zip files
        /// </summary>
        /// <param name="zipfilepath"></param>
        /// <param name="mailpath"></param>
        public static void Write_splitfld(string zipfilepath, string mailpath)
        {
            // Adds a folder marker to an archive: a directory entry for mailpath and a
            // "fldcls.txt" entry holding a class name. The class name is the value Guid_hash holds
            // for mailpath or, when there is none, splitfoldercontent.
            try
            {
                Write_trace("Writing the split folder path");
                string folderclassname = "";
                string fldpath = "";
                if (mailpath.Length >= 1)
                {
                    Write_trace("checking mailpath  " + mailpath);
                    // The lookup key is mailpath exactly as given, and a null result selects
                    // splitfoldercontent.
                    string tempclass = (string)Guid_hash[mailpath];

                    if (tempclass == null)
                    {
                        Write_trace("Writing the split folder path null");
                        folderclassname = splitfoldercontent;
                        fldpath = mailpath;
                        Write_trace("Writing the split folder path null folderclass::" + folderclassname);
                        Write_trace("Writing the split folder path null folderpath::" + fldpath);
                    }
                    else
                    {
                        folderclassname = tempclass;
                        fldpath = mailpath;
                        Write_trace("Writing the split folder path not null folderclass::" + folderclassname);
                        Write_trace("Writing the split folder path not null folderpath::" + fldpath);
                    }
                }

                using (ZipFile file = new ZipFile(zipfilepath))
                {
                    file.ParallelDeflateThreshold = -1;
                    file.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    {

                        file.AddDirectoryByName(fldpath);
                        // An empty class name also falls back to splitfoldercontent.
                        if (folderclassname.Length > 0)
                        {
                            file.AddEntry(fldpath + "/fldcls.txt", folderclassname);
                        }
                        else
                        {
                            file.AddEntry(fldpath + "/fldcls.txt", splitfoldercontent);
                        }
                        // The archive is saved here, and any failure in this method is traced.
                        file.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                Write_trace("Error in writing the split folder " + ex.ToString());
            }

        }


        #endregion
    }
}
