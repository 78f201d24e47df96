/*
 * Exports a mailbox folder and all of its subfolders to a local destination, with one method for
 * each kind of source folder: tasks, notes, journal and contacts. Each method reads the folder 100
 * items at a time and binds each page in a single batch call. It then passes every item to an
 * exporter chosen by a substring match on its lower-cased item class; items that match no class
 * are written as .eml files. If the batch call throws or reports an overall error, the page's
 * starting offset goes to Exportonbatchfailure, which retries those items one by one. After
 * paging, each direct subfolder gets a path and a folder class and is passed to a recursive export
 * method, and the shared nErrorcount/nCount limit is checked before every page.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Security;
using Microsoft.Exchange.WebServices.Data;
using Ionic.Zip;
using System.Xml;
using System.Management.Automation.Runspaces;

namespace office365lib
{
    public partial class office365bkp
    {

        /// <summary>
        /// Exports a task folder: it pages through and dispatches the items, then walks the
        /// subfolders through recursiveExporttaskITEM. The outer handler catches every exception,
        /// including a failed bind or search, and only logs it, so the caller never sees a failure.
        /// If the item loop throws, the subfolders of this folder are not visited.
        /// </summary>
        private static void ExporttaskITEM(ref ExchangeService service, string destination, ref Folder folderid, ref string error)
        {

            try
            {
                // Binding by id gives the folder object whose DisplayName starts the subfolder
                // paths and whose FindFolders lists the children; the item search below still goes
                // through folderid itself.
                Folder boundfolder = Folder.Bind(service, folderid.Id);
                // The page size is 100, and view.Offset advances by the number of items actually
                // returned, so a folder of 250 items is read as pages starting at 0, 100 and 200.
                ItemView view = new ItemView(100);
                FindItemsResults<Item> findResults = null;
                // oldOffset holds the offset where the current page starts: 0 on the first pass,
                // then whatever view.Offset became after the previous page. Exportonbatchfailure
                // needs this value to fetch the same page again.
                int oldOffset=0;
                do
                {
                    // nErrorcount and nCount are fields shared by the export methods. This check
                    // runs before each page, so once the count reaches the limit no more pages of
                    // this folder are read, but the subfolder loop after the do-while still runs.
                    if (nErrorcount>=nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExporttaskITEM");
                        break;
                    }
                    // The search supplies the item ids for the batch bind, and its MoreAvailable
                    // flag drives the loop condition.
                    findResults = folderid.FindItems(view);

                    // TotalCount counts the whole folder, not the page, so this exits only when
                    // the folder is empty; control then goes straight to the subfolders.
                    if (findResults.TotalCount <= 0)
                    {
                        break;
                    }
                    // Every item gets MIME content, class and subject, plus task fields such as
                    // start and due dates, work, percent complete, owner, mileage, reminder and
                    // importance. The same set is passed by reference to each per-item exporter.
                    var propertyset = new PropertySet(
    ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject, TaskSchema.StartDate, TaskSchema.Owner, TaskSchema.Mileage, ItemSchema.LastModifiedName, TaskSchema.DueDate, TaskSchema.TotalWork, TaskSchema.PercentComplete, TaskSchema.Owner, ItemSchema.LastModifiedName, TaskSchema.Mileage, ItemSchema.ReminderDueBy, ItemSchema.IsReminderSet, ItemSchema.Importance);
                    // responses stays null when BindToItems throws, and that routes the whole page
                    // to the one-by-one fallback.
                    ServiceResponseCollection<GetItemResponse> responses = null;
                    try
                    {
                        // One GetItem request covers every id on the page. If any item in it
                        // fails, OverallResult becomes Error, and the Error branch below then
                        // handles the page.
                        responses = service.BindToItems(findResults.Select(item => item.Id), propertyset);
                    }
                    catch (Exception ed)
                    {
                        Write_trace("batch update failed:" + ed.ToString());
                    }

                    if (responses == null)
                    {
                        //export in other way in this case
                        Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, folderid.DisplayName,ref error);
                    }
                    else
                    {
                        // Warning is handled like Success. OverallResult has a single value, so
                        // for any page either this per-item loop runs or the Error fallback below
                        // runs, never both.
                        if (responses.OverallResult == ServiceResult.Success || responses.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in responses)
                            {
                                try
                                {
                                    Item email = response.Item;
                                    String itemclass = email.ItemClass;
                                    // Matching is by substring on the lower-cased class, and the
                                    // first match wins. So IPM.Note.SMIME also goes to the notes
                                    // exporter, and IPM.TaskRequest, which contains ipm.task, goes
                                    // to the task exporter.
                                    if (itemclass.ToLower().Contains("ipm.note"))
                                    {
                                        Exportindividualnotes(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        //bind properties for appoointment item
                                        Exportindividualappointment(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        //bind properties for contact item
                                        Exportindividualcontact(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else
                                    {
                                        // Meeting classes are checked before the generic fallback.
                                        // Both the success and failure paths continue to the next
                                        // item, so a meeting whose export throws is traced and
                                        // counted here and is never written as .eml.
                                        if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                        {
                                            try
                                            {
                                                Write_trace("Entered ipm.schedule.meeting in task");
                                                Exportindividualmeeting(ref service, email, ref propertyset, destination, folderid.DisplayName, itemclass, ref error);
                                                continue;
                                            }
                                            catch (Exception ef)
                                            {
                                                Write_trace("Error in exporting meeting " + ef.ToString());
                                                nErrorcount++;
                                                error = ef.Message;
                                                continue;
                                            }
                                        }
                                        // Items of any other class fall through to here and are
                                        // saved from their MIME content as .eml files named by
                                        // subject.
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        try
                                        {
                                            // The cast works as a test: if the item is not an
                                            // EmailMessage it throws InvalidCastException, and the
                                            // catch below writes the same MIME content with the
                                            // class added to the name.
                                            EmailMessage emailMessage = (EmailMessage)email;
                                            // A null subject gets the name "No Subject"; the
                                            // UniqueId is passed alongside the subject on every
                                            // write.
                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject",
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject,
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // For example, a subjectless item of class IPM.Custom
                                            // is named "No Subjectipm.custom" (no space), and one
                                            // with subject "Report" becomes "Report ipm.custom".
                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject" + itemclass.ToLower(),
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject + " " + itemclass.ToLower(),
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                            }
                                            Write_trace("unknown item in exportTaskitem" + ex.ToString());
                                        }


                                    }

                                }
                                catch (Exception ex)
                                {
                                    // Any failure for one item, including an exception from the
                                    // fallback writes inside the catch above, is printed, traced
                                    // and counted, and the loop moves on to the next response.
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    Write_trace("Error in exporting an item " + ex.ToString());
                                    nErrorcount++;
                                    error = ex.Message;
                                }
                            }
                        }

                        // When the result is Error, the loop above did not run, so the fallback
                        // handles the whole page, starting from oldOffset.
                        if (responses.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, folderid.DisplayName,ref error);
                        }
                    }
                    // The offset grows by the number of items returned, not by 100, so it lands
                    // exactly at the end after a short last page. For example, after pages of 100
                    // and 37 items, view.Offset and oldOffset are both 137.
                    view.Offset += findResults.Items.Count;
                    oldOffset = view.Offset;
                    Write_trace("offset movement " + oldOffset.ToString());
                } while (findResults.MoreAvailable);
                // With Int32.MaxValue as the page size, all children come back in one call. The
                // default shallow traversal returns only direct subfolders, and the recursive call
                // reaches deeper levels.
                foreach (Folder fi in boundfolder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        // Paths join display names with "/"; a parent named Tasks with a child
                        // named Home gives "Tasks/Home".
                        String foldern = boundfolder.DisplayName + "/" + fi.DisplayName;
                        String foldtyp = "";
                        try
                        {
                            // If FolderClass is null, ToString throws; the catch logs this and
                            // foldtyp stays empty.
                            foldtyp = fi.FolderClass.ToString();
                        }
                        catch (Exception ae)
                        {
                            Write_trace("error in FolderClass " + ae.ToString());
                        }
                        // An empty or one-character class counts as missing and is replaced by
                        // IPF.Note.
                        if (foldtyp.Length <= 1)
                        {
                            foldtyp = "IPF.Note"; //use it for exporting files eventhough folder doesnt carry the Foldertype
                        }
                        // The subfolder's path and class are written to the destination before any
                        // of its items are exported.
                        write_todestination(destination, foldern, foldtyp);
                        Write_trace("Entered the backup mailbox folder " + foldern);
                        // The path built here is passed down, so each deeper level adds its own
                        // name to it.
                        recursiveExporttaskITEM(ref service, fi, destination, foldern, ref error);
                    }
                    catch (Exception oa)
                    {
                        // A failure in one subfolder is logged, and the loop goes on with the next
                        // sibling.
                        Write_trace("error in subfolders task " + oa.ToString());
                    }

                }

            }
            catch (Exception e)
            {
                // Everything not caught closer in ends here; it is logged, and error is not set on
                // this path.
                Write_trace("Error " + e.ToString());
            }

        }

        /// <summary>
        /// Exports a notes folder with the same paging, batch fallback and subfolder walk as the
        /// task export, but it binds only MIME content, class and subject. Sticky notes are checked
        /// first, and subfolders go through recursiveExportNoteITEM. Every exception is logged and
        /// swallowed, so the caller sees no failure.
        /// </summary>
        private static void ExportNotesITEM(ref ExchangeService service, string destination, ref Folder folderid, ref string error)
        {

            try
            {
                Folder boundfolder = Folder.Bind(service, folderid.Id);
                ItemView view = new ItemView(100);
                FindItemsResults<Item> findResults = null;
                int oldOffset=0;
                do
                {
                    // This is the same shared-limit check as in the other exports; it stops paging
                    // before the next FindItems call.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExporttaskITEM");
                        break;
                    }
                    findResults = folderid.FindItems(view);

                    if (findResults.TotalCount <= 0)
                    {
                        break;
                    }
                    // Only three properties are bound here, so the per-item exporters start from
                    // MIME content, class and subject alone.
                    var propertyset = new PropertySet(
   ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject);
                    ServiceResponseCollection<GetItemResponse> responses = null;
                    try
                    {
                        responses = service.BindToItems(findResults.Select(item => item.Id), propertyset);
                    }
                    catch (Exception ef)
                    {
                        Write_trace("batch update failed:" + ef.ToString());
                    }

                    if (responses == null)
                    {
                        //export in other way in this case
                        Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, folderid.DisplayName,ref error);
                    }
                    else
                    {
                        if (responses.OverallResult == ServiceResult.Success || responses.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in responses)
                            {
                                try
                                {
                                    Item email = response.Item;
                                    String itemclass = email.ItemClass;
                                    // There is no branch for IPM.Note here, so ordinary mail in a
                                    // notes folder reaches the .eml fallback rather than
                                    // Exportindividualnotes.
                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                        // Nothing follows the if chain in the loop body, so this
                                        // continue has the same effect as falling through.
                                        continue;
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        //bind properties for appoointment item
                                        Exportindividualappointment(ref service, email, ref propertyset, destination, folderid.DisplayName,ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        //bind properties for contact item
                                        Exportindividualcontact(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if ((itemclass.ToLower().Contains("ipm.task")||(itemclass.ToLower().Contains("ipm.taskrequest"))))
                                    {
                                        Exportindividualtask(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else 
                                    {
                                        // A meeting item that throws during export is traced,
                                        // counted and skipped by the continue in the catch, without
                                        // being written as .eml.
                                        if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                        {
                                    try
                                    {
                                        Write_trace("Entered ipm.schedule.meeting in task");
                                        Exportindividualmeeting(ref service, email, ref propertyset, destination, folderid.DisplayName, itemclass, ref error);
                                        continue;
                                    }
                                    catch (Exception ef)
                                    {
                                        Write_trace("Error in exporting meeting " + ef.ToString());
                                        nErrorcount++;
                                        error = ef.Message;
                                        continue;
                                    }
                                    
                                    }
                                        // Every class not matched above, plain mail included, is
                                        // written here as an .eml file from its MIME content.
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        try
                                        {
                                            // A failed cast sends the item to the catch, which
                                            // writes it with its lower-cased class added to the
                                            // file name.
                                            EmailMessage emailMessage = (EmailMessage)email;
                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject",
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject,
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject" + itemclass.ToLower(),
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject + " " + itemclass.ToLower(),
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                            }
                                            Write_trace("unknown item in exportTaskitem" + ex.ToString());
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // Per-item failures, including failed fallback writes, are
                                    // printed, traced and counted.
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    Write_trace("Error in exporting an item " + ex.ToString());
                                    nErrorcount++;
                                    error = ex.Message;
                                }
                            }
                        }

                        // A page whose result is Error is exported again one by one, starting from
                        // the offset where it began.
                        if (responses.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, folderid.DisplayName, ref error);
                        }
                    }
                    // The offset moves by the number of items returned, so oldOffset always marks
                    // the start of the next page.
                    view.Offset += findResults.Items.Count;
                    oldOffset = view.Offset;
                    Write_trace("offset movement " + oldOffset.ToString());
                } while (findResults.MoreAvailable);
                // All direct subfolders are listed in one call; deeper levels are handled by the
                // recursion.
                foreach (Folder fi in boundfolder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        String foldern = boundfolder.DisplayName + "/" + fi.DisplayName;
                        String foldtyp = "";
                        try
                        {
                            foldtyp = fi.FolderClass.ToString();
                        }
                        catch (Exception ae)
                        {
                            Write_trace("error in FolderClass " + ae.ToString());
                        }
                        // A missing or one-character folder class defaults to IPF.Note before the
                        // subfolder entry is written.
                        if (foldtyp.Length <= 1)
                        {
                            foldtyp = "IPF.Note"; //use it for exporting files eventhough folder doesnt carry the Foldertype
                        }
                        write_todestination(destination, foldern, foldtyp);
                        Write_trace("Entered the backup mailbox folder " + foldern);
                        // Each subfolder is exported through recursiveExportNoteITEM with its
                        // "parent/child" path.
                        recursiveExportNoteITEM(ref service, fi, destination, foldern,ref error);
                    }
                    catch (Exception oa)
                    {
                        Write_trace("error in subfolders task " + oa.ToString());
                    }

                }
            }
            catch (Exception e)
            {
                // The "Error Notes" prefix marks failures from this method in the trace; error is
                // left unchanged.
                Write_trace("Error Notes" + e.ToString());
            }

        }

      

        /// <summary>
        /// Exports a journal folder with the same paging, three-property batch bind and fallback as
        /// the notes export, plus an IPM.Activity branch that sends journal entries to
        /// Exportindividualjournal. Subfolders go through recursiveExportNoteITEM, the same
        /// recursive method the notes export uses. Exceptions are logged and swallowed.
        /// </summary>
        private static void ExportJournalITEM(ref ExchangeService service, string destination, ref Folder folderid, ref string error)
        {

            try
            {
                Folder boundfolder = Folder.Bind(service, folderid.Id);
                ItemView view = new ItemView(100);
                FindItemsResults<Item> findResults = null;
                int oldOffset=0;
                do
                {
                    // Once the shared error count reaches nCount, paging stops, but subfolders are
                    // still visited.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExportjournalITEM");
                        break;
                    }
                    findResults = folderid.FindItems(view);

                    if (findResults.TotalCount <= 0)
                    {
                        break;
                    }
                    // Journal items are bound with only MIME content, class and subject;
                    // Exportindividualjournal receives this same set by reference.
                    var propertyset = new PropertySet(
   ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject);
                    ServiceResponseCollection<GetItemResponse> responses = null;
                    try
                    {
                        responses = service.BindToItems(findResults.Select(item => item.Id), propertyset);
                    }
                    catch (Exception ef)
                    {
                        Write_trace("batch update failed:" + ef.ToString());
                    }

                    if (responses == null)
                    {
                        //export in other way in this case
                        Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, folderid.DisplayName,ref error);
                    }
                    else
                    {
                        if (responses.OverallResult == ServiceResult.Success || responses.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in responses)
                            {
                                try
                                {
                                    Item email = response.Item;
                                    String itemclass = email.ItemClass;
                                    // Matching is by substring in the order shown, so the activity
                                    // test runs only after the sticky note, appointment, contact
                                    // and task tests have failed.
                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                        continue;
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        //bind properties for appoointment item
                                        Exportindividualappointment(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        //bind properties for contact item
                                        Exportindividualcontact(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.activity"))
                                    {
                                        // Items whose class contains ipm.activity are written by
                                        // Exportindividualjournal.
                                        Exportindividualjournal(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                    }
                                    else
                                    {
                                        // As in the other exports, a meeting whose export throws
                                        // is traced and counted, without an .eml copy.
                                        if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                        {
                                            try
                                            {
                                                Write_trace("Entered ipm.schedule.meeting in task");
                                                Exportindividualmeeting(ref service, email, ref propertyset, destination, folderid.DisplayName, itemclass, ref error);
                                                continue;
                                            }
                                            catch (Exception ef)
                                            {
                                                Write_trace("Error in exporting meeting " + ef.ToString());
                                                nErrorcount++;
                                                error = ef.Message;
                                                continue;
                                            }

                                        }
                                        // Any class not matched above, plain IPM.Note mail
                                        // included, is saved as .eml.
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        try
                                        {
                                            EmailMessage emailMessage = (EmailMessage)email;
                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject",
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject,
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject" + itemclass.ToLower(),
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject + " " + itemclass.ToLower(),
                                                    ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                            }
                                            // The trace entry is written after the item has been
                                            // saved with its class appended to the name.
                                            Write_trace("unknown item in exportTaskitem" + ex.ToString());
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

                        // A page with an overall Error result is handed to the fallback from its
                        // starting offset.
                        if (responses.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, folderid.DisplayName, ref error);
                        }
                    }
                    // For example, a journal of 100 items gives one full page; offset 100 ends the
                    // loop once MoreAvailable is false.
                    view.Offset += findResults.Items.Count;
                    oldOffset = view.Offset;
                    Write_trace("offset movement " + oldOffset.ToString());
                } while (findResults.MoreAvailable);
                foreach (Folder fi in boundfolder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        String foldern = boundfolder.DisplayName + "/" + fi.DisplayName;
                        String foldtyp = "";
                        try
                        {
                            foldtyp = fi.FolderClass.ToString();
                        }
                        catch (Exception ae)
                        {
                            Write_trace("error in FolderClass " + ae.ToString());
                        }
                        if (foldtyp.Length <= 1)
                        {
                            foldtyp = "IPF.Note"; //use it for exporting files eventhough folder doesnt carry the Foldertype
                        }
                        write_todestination(destination, foldern, foldtyp);
                        Write_trace("Entered the backup mailbox folder " + foldern);
                        // Journal subfolders are exported through recursiveExportNoteITEM, the
                        // same method the notes export uses for its subfolders.
                        recursiveExportNoteITEM(ref service, fi, destination, foldern, ref error);
                    }
                    catch (Exception oa)
                    {
                        Write_trace("error in subfolders task " + oa.ToString());
                    }

                }
            }
            catch (Exception e)
            {
                Write_trace("Error " + e.ToString());
            }

        }

        /// <summary>
        /// Exports a contacts folder with the same paging, batch bind and subfolder walk as the
        /// other exports. It has no outer try, so failures of Folder.Bind, FindItems or FindFolders
        /// reach the caller; per-item and per-subfolder failures are still caught. Meeting items
        /// are handled by a plain else-if, and error receives the message of each failed cast in
        /// the fallback.
        /// </summary>
        static private void ExportMIMEContact(ref ExchangeService service, string destination, ref Folder folderid, ref string error)
        {
            Folder boundfolder = Folder.Bind(service, folderid.Id);
            // savedfolder keeps the display name from the bind, and it is what the batch fallback
            // receives; the per-item exporters get folderid.DisplayName instead.
            string savedfolder = boundfolder.DisplayName;
            ItemView view = new ItemView(100);
            FindItemsResults<Item> findResults = null;
            int oldOffset=0;
            do
            {
                // This is the same shared-limit check; hitting it still lets the subfolder loop
                // run.
                if (nErrorcount >= nCount)
                {
                    Write_trace("nErrorcount reached breaking ExportMIMEContact");
                    break;
                }
                findResults = folderid.FindItems(view);
                // An empty contacts folder is logged and goes straight to its subfolders.
                if (findResults.TotalCount <= 0)
                {
                    Write_trace("Contact folder no items break");
                    break;

                }
                // MIME content, class and subject are bound for every contact page; Subject is
                // listed twice.
                var propertyset = new PropertySet(
ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject, ItemSchema.Subject);

                ServiceResponseCollection<GetItemResponse> responses = null;
                try
                {
                    // If this batch call throws, responses stays null and the whole page goes to
                    // Exportonbatchfailure.
                    responses = service.BindToItems(findResults.Select(item => item.Id), propertyset);
                }
                catch (Exception ea)
                {
                    Write_trace("batch update failure in contact " + ea.ToString());
                }

                if (responses == null)
                {
                    //export in other way in this case
                    Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, savedfolder, ref error);
                }
                else
                {
                    
                    if (responses.OverallResult == ServiceResult.Success || responses.OverallResult == ServiceResult.Warning)
                    {
                        foreach (GetItemResponse response in responses)
                        {
                            try
                            {
                                Item email = response.Item;
                                String itemclass = email.ItemClass;
                                // The class dispatch is the same as in the task export. A class
                                // such as IPM.DistList contains none of these strings and reaches
                                // the .eml fallback.
                                if (itemclass.ToLower().Contains("ipm.note"))
                                {
                                    Exportindividualnotes(ref service, email, ref propertyset, destination, folderid.DisplayName,ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.appointment"))
                                {
                                    //bind properties for appoointment item
                                    Exportindividualappointment(ref service, email, ref propertyset, destination, folderid.DisplayName, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.contact"))
                                {
                                    //bind properties for contact item
                                    Exportindividualcontact(ref service, email, ref propertyset, destination, folderid.DisplayName,ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.task"))
                                {
                                    Exportindividualtask(ref service, email, ref propertyset, destination, folderid.DisplayName,ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    // This call has no try of its own, so an exception goes to the
                                    // per-item catch and is printed, traced and counted, instead of
                                    // the item being skipped silently.
                                    Exportindividualmeeting(ref service, email, ref propertyset, destination, folderid.DisplayName, itemclass, ref error);
                                }
                                else
                                {
                                    Write_trace("unknown item class " + itemclass.ToLower());
                                    try
                                    {
                                        // Here the subject and MIME content are read through the
                                        // cast; when the cast fails, the catch reads the same
                                        // values from the base item.
                                        EmailMessage emailMessage = (EmailMessage)email;
                                        if (emailMessage.Subject == null)
                                        {
                                            writemailbytearray(emailMessage.MimeContent.Content, "No Subject",
                                                ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                        }
                                        else
                                        {
                                            writemailbytearray(emailMessage.MimeContent.Content, emailMessage.Subject,
                                                ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        if (email.Subject == null)
                                        {
                                            // This name has a space after "No Subject", so a
                                            // subjectless item of class IPM.Custom becomes "No
                                            // Subject ipm.custom".
                                            writemailbytearray(email.MimeContent.Content, "No Subject " + itemclass.ToLower(),
                                                ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);


                                        }
                                        else
                                        {
                                            writemailbytearray(email.MimeContent.Content, email.Subject + " " + itemclass.ToLower(),
                                                ".eml", destination, folderid.DisplayName, "", email.Id.UniqueId);
                                        }
                                        // error holds only the latest cast failure message; each
                                        // new failure overwrites the previous one.
                                        error = ex.Message;
                                        Write_trace("unknown item in ExportMIMEcontact" + ex.ToString());
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // A failure in one contact, including a failed write in the catch
                                // above, is printed, traced and counted.
                                Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                Write_trace("Error in exporting an item " + ex.ToString());
                                nErrorcount++;
                                error = ex.Message;
                            }
                        }
                    }

                    // When the overall result is Error, no item of the page was written above, so
                    // all of it is retried from oldOffset.
                    if (responses.OverallResult == ServiceResult.Error)
                    {
                        Exportonbatchfailure(ref service, ref folderid, oldOffset, destination, savedfolder,ref error);
                    }
                }
                // After a full first page, view.Offset and oldOffset are both 100, ready for the
                // next FindItems call.
                view.Offset += findResults.Items.Count;
                oldOffset = view.Offset;
                Write_trace("offset movement " + oldOffset.ToString());
            } while (findResults.MoreAvailable);
            // All direct subfolders of the contacts folder are listed in a single call.
            foreach (Folder fi in boundfolder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
            {
                try
                {
                    String foldern = boundfolder.DisplayName + "/" + fi.DisplayName;
                    String foldtyp = "";
                    try
                    {
                        foldtyp = fi.FolderClass.ToString();
                    }
                    catch (Exception custom)
                    {
                        Write_trace("error in FolderClass " + custom.ToString());
                    }
                    // An empty class, for example after FolderClass threw above, becomes IPF.Note.
                    if (foldtyp.Length <= 1)
                    {
                        foldtyp = "IPF.Note"; //use it for exporting files eventhough folder doesnt carry the Foldertype
                    }
                    write_todestination(destination, foldern, foldtyp);
                    Write_trace("Entered backup mails for folder" + foldern);
                    // The recursion passes the "parent/child" path down, so nested contact folders
                    // keep their full path.
                    recursiveExportMIMEContact(ref service, fi, destination, foldern, ref error);
                }
                catch (Exception ex)
                {
                    // A failing subfolder is logged, and its siblings are still exported.
                    Write_trace("error in subfolders Contact " + ex.ToString());
                }

            }


        }
    }
}
