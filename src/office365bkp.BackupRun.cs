/*
 * Backs up one mailbox's folder tree into archive files on disk and records what it did in a
 * backup.ini beside the archive. backupmailbox derives inipath from the destination and asks
 * checkforstatus whether this run is full or incremental. It then walks the folders under the
 * message root and hands each to backupEWSmails. The recursive exporters either sync items using
 * sync states stored in that ini, or page through items and bind them in batches, and pass each
 * item to a per-class export routine. Afterwards Guid_hash is serialized to a metadata file,
 * bundled into a .linc zip, and the run counter is advanced; the folder helpers at the end turn
 * slash-separated paths into server folders.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using Ionic.Zip;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Exports every item change in one folder, then recurses into its subfolders. Changes are
        /// read in batches with SyncFolderItems, starting from the sync state saved under section
        /// Sync in the ini file, so an incremental run only sees items changed since the last saved
        /// state. The new state is written back only after the folder's loop ends. Errors are
        /// logged and swallowed at every level, so one bad folder or item does not stop its
        /// siblings.
        /// </summary>
        public static void recursiveExportFolders(ref ExchangeService service, Folder folder, string destination_folder, string parentfolderdisplay, ref string error)
        {
            try
            {
                // The shared counters restart for every folder visited, so the "items backedup"
                // trace after the loop reports this folder only.
                itemnumber = 0;
                errornumber = 0;
                Write_trace("Entered recursiveExportMAIL for folder " + parentfolderdisplay);
                PropertySet itemproperty;
                string syncState = null;
                long changecount = 0;
                StringBuilder syncstatebuilder = new StringBuilder(2550);
                string strfolder = parentfolderdisplay;
                try
                {
                    // The ini key for this folder is its display path with every '/' replaced by
                    // the backspace character. The same key is rebuilt before the state is written
                    // back.
                    strfolder = strfolder.Replace('/', '\b');
                }
                catch (System.Exception) { }
                Write_trace("INI path in recursive folder" + inipath);
                // An empty result leaves syncState null, which makes SyncFolderItems start from
                // the beginning, so a folder with no saved state is exported in full.
                GetPrivateProfileString("Sync", strfolder, "", syncstatebuilder, 2550, inipath);
                string data = syncstatebuilder.ToString();
                if (data.Length > 0)
                {
                    syncState = data;
                }
                else
                {
                    Write_trace("Setting sync state null  because ini returned empty");
                }
                ChangeCollection<ItemChange> icc = null;
                // Each pass fetches at most 100 changes and continues from the state of the
                // previous pass. The loop ends on an empty batch, on a null result, or when the
                // shared error count reaches nCount.
                while (true)
                {
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExportMAIL");
                        break;
                    }
                    // Only id, class and subject are requested here, and the set is rebuilt on
                    // each pass. The notes and contact branches below replace itemproperty, so
                    // later items in the same batch receive whatever set was assigned last.
                    itemproperty = new PropertySet(ItemSchema.Id, ItemSchema.ItemClass, ItemSchema.Subject);
                    icc = null;
                    try
                    {
                        // If a batch of 100 fails, the same request is retried with a batch size
                        // of 1 before giving up on this pass.
                        icc = service.SyncFolderItems(folder.Id, itemproperty, null, 100, SyncFolderItemsScope.NormalItems, syncState);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("Error in SyncFolderItems 100 recursiveExportFolders " + ex.ToString());
                        try
                        {
                            icc = service.SyncFolderItems(folder.Id, itemproperty, null, 1, SyncFolderItemsScope.NormalItems, syncState);
                        }
                        catch (Exception ex1)
                        {
                            Write_trace("Error in  SyncFolderItems 1 recursiveExportFolders" + ex1.ToString());
                        }

                    }
                    if (icc == null)
                    {
                        Write_trace("Error  in SyncFolderItems icc == null recursiveExportFolders");
                        break;
                    }
                    // A batch with no changes means the folder is up to date. Every folder
                    // therefore costs one final call that returns zero changes.
                    if (icc.Count == 0)
                    {
                        break;
                    }
                    foreach (ItemChange change in icc)
                    {
                        // Deletions carry no item to export and are skipped. Read-flag changes are
                        // only traced and then exported like any other change.
                        if (change.ChangeType == ChangeType.Delete)
                        {
                            continue;
                        }
                        else if (change.ChangeType == ChangeType.ReadFlagChange)
                        {
                            Write_trace("Read flag changes " + ItemSchema.Subject);
                        }
                        try
                        {
                            // A change without a loaded item is skipped rather than passed to the
                            // exporters.
                            if (change.Item == null)
                            {
                                continue;
                            }
                            string itemclass = change.Item.ItemClass;
                            // The class is matched by lower-case substring, and the first branch
                            // that matches wins. For example, "IPM.Note.Custom" reaches the mail
                            // branch, and a class containing "ipm.task" is taken by the task
                            // branch unless it is a task request, which has a branch of its own.
                            if (itemclass.ToLower().Contains("ipm.stickynote"))
                            {
                                try
                                {
                                    // Notes get a property set that includes MimeContent. A
                                    // failure here is the only per-item error in this loop that
                                    // raises nErrorcount and stores its message in error.
                                    itemproperty = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject, ItemSchema.ItemClass);
                                    Exportindividualnotes(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, ref error);
                                }
                                catch (System.Exception exp)
                                {
                                    nErrorcount++;
                                    error = exp.Message;
                                    continue;
                                }
                            }
                            else if (itemclass.ToLower().Contains("ipm.appointment"))
                            {
                                Exportindividualappointment(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, ref error);
                            }
                            else if (itemclass.ToLower().Contains("ipm.contact"))
                            {
                                // Contacts get their own set with MimeContent, subject and class,
                                // which also stays in itemproperty for the rest of the batch.
                                itemproperty = new PropertySet(ItemSchema.MimeContent, ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                                Exportindividualcontact(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, ref error);
                            }
                            else if (itemclass.ToLower().Contains("ipm.task") && !itemclass.ToLower().Contains("ipm.taskrequest"))
                            {
                                Exportindividualtask(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, ref error);
                            }
                            else if (itemclass.ToLower().Contains("ipm.note"))
                            {
                                ExportindividualMail(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, ref error);
                            }
                            else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                            {
                                Write_trace("Entered ipm.schedule.meeting in Appointment");
                                Exportindividualmeeting(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, itemclass, ref error);
                            }
                            else if (itemclass.ToLower().Contains("ipm.taskrequest"))
                            {
                                Write_trace("Entered ipm.taskrequest in Appointment");
                                Exportindividualtaskrequest(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, itemclass, ref error);
                            }
                            else
                            {
                                // Any class that none of the tests above match is handed to
                                // extramail.
                                extramail(ref service, change.Item, ref itemproperty, destination_folder, parentfolderdisplay, ref error);
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failing item is logged and skipped without touching nErrorcount,
                            // so the loop continues with the next change.
                            Write_trace("Error in RecursiveExportFolder " + ex.Message);
                            continue;
                        }
                        
                    }
                    // Advancing syncState after each batch makes the next SyncFolderItems call
                    // continue where this one stopped. It reaches the ini only after the loop.
                    syncState = icc.SyncState;
                    try
                    {
                        // changecount is a running total of changes seen, used only for the trace.
                        changecount = changecount + icc.Count;
                        Write_trace("Folder offset movement " + changecount.ToString());

                    }
                    catch (System.Exception ex)
                    {
                    }


                }
                Write_trace("items backedup " + itemnumber.ToString());
                Write_trace("Completed backup of folder " + parentfolderdisplay);
                strfolder = parentfolderdisplay;
                try
                {
                    strfolder = strfolder.Replace('/', '\b');
                }
                catch (System.Exception) { }

                // syncState stays null only if no batch succeeded and no state was stored. In that
                // case nothing is written, and the next run syncs this folder from the start
                // again.
                if (syncState != null)
                {
                    WritePrivateProfileString("Sync", strfolder, syncState, inipath);
                }
                else
                {
                    Write_trace("Sync state null for folder" + parentfolderdisplay);
                }
                // Subfolders are listed in a single call with a view of Int32.MaxValue.
                foreach (Folder childFolder in folder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    itemnumber = 0;
                    errornumber = 0;
                    try
                    {
                        // The child's path is parentfolderdisplay, a '/' if one is missing, and
                        // the child's display name, kept in a variable of its own so that every
                        // sibling starts from the same parent path.
                        string childfolderdisplay = parentfolderdisplay;
                        if (!childfolderdisplay.EndsWith("/"))
                        {
                            childfolderdisplay = childfolderdisplay + "/";
                        }
                        childfolderdisplay = childfolderdisplay + childFolder.DisplayName;
                        string folderclass = "";
                        try
                        {
                            folderclass = childFolder.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        // A class that is missing, fails to load or is at most one character long
                        // is recorded as "IPF.Note".
                        if (folderclass.Length <= 1)
                        {
                            folderclass = "IPF.Note";
                        }
                        try
                        {
                            // The folder entry is written to the destination before the recursive
                            // call; a failure there is ignored and the export still runs.
                            write_todestination(destination_folder, childfolderdisplay, folderclass);
                        }
                        catch (System.Exception) { }

                        Write_trace("Entered backup mails for folder" + childfolderdisplay);
                        // The recursive call resets itemnumber itself, so the trace that follows
                        // reports the child folder's count.
                        recursiveExportFolders(ref service, childFolder, destination_folder, childfolderdisplay, ref error);
                        Write_trace("items backedup " + itemnumber.ToString());
                        Write_trace("Completed backup mails for folder" + childfolderdisplay);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("Error in recursive folder Mail" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Write_trace("Error " + ex.ToString());
            }
        }



        /// <summary>
        /// Exports a folder by paging FindItems 100 at a time and binding each page in one
        /// BindToItems call that requests MimeContent, then repeats this for every subfolder. When
        /// a bind returns nothing or reports an overall error, the page is handed to
        /// Exportonbatchfailure together with its offset. Unlike recursiveExportFolders, it uses no
        /// sync state, so each call reads the whole folder.
        /// </summary>
        private static void recursiveExportMIMEContact(ref ExchangeService service, Folder Contactfol, string destination, string parentfolder, ref string error)
        {
            try
            {
                ItemView iv;
                iv = new ItemView(100);
                FindItemsResults<Item> findResults = null;
                // offset mirrors iv.Offset and tells Exportonbatchfailure which page to redo.
                int offset = 0;
                do
                {
                    // The shared error counter also stops this loop once it reaches nCount.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExportMIMEContact");
                        break;
                    }


                    findResults = Contactfol.FindItems(iv);
                    // An empty folder leaves the loop before any bind, so only its subfolders
                    // below are walked.
                    if (findResults.TotalCount <= 0)
                    {
                        break;
                    }

                    PropertySet psPropertySet = new PropertySet(ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject);
                    ServiceResponseCollection<GetItemResponse> responses = null;
                    try
                    {
                        // All ids from the page are bound in a single request, and the property
                        // set includes MimeContent for the writers.
                        responses = service.BindToItems(findResults.Select(item => item.Id), psPropertySet);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("failed batch response" + ex.ToString());
                    }

                    // A bind that threw leaves responses null, and the whole page goes to
                    // Exportonbatchfailure.
                    if (responses == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        Exportonbatchfailure(ref service, ref Contactfol, offset, destination, parentfolder, ref error);
                    }
                    else
                    {
                      // Success or Warning processes each response in turn; a failure on one item
                      // is printed, traced and counted.
                      if(responses.OverallResult == ServiceResult.Success || responses.OverallResult == ServiceResult.Warning)
                     {                    
                        foreach (GetItemResponse response in responses)
                        {
                            try
                            {
                                Item item = response.Item;
                                string itemclass = item.ItemClass;
                                // As in recursiveExportFolders, dispatch goes by lower-case
                                // substring of the class, and the first matching branch wins. Here
                                // "ipm.note" is sent to Exportindividualnotes, and a failure
                                // counts towards nErrorcount.
                                if (itemclass.ToLower().Contains("ipm.note"))
                                {
                                    try
                                    {
                                        Exportindividualnotes(ref service, item, ref psPropertySet, destination, parentfolder, ref error);
                                    }
                                    catch (Exception ex)
                                    {
                                        error = ex.Message;
                                        nErrorcount++;
                                        Write_trace("error in recursiveExportMIMEcontact" + ex.ToString());
                                        continue;
                                    }
                                }
                                else if (itemclass.ToLower().Contains("ipm.appointment"))
                                {
                                    Exportindividualappointment(ref service, item, ref psPropertySet, destination, parentfolder, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.contact"))
                                {
                                    Exportindividualcontact(ref service, item, ref psPropertySet, destination, parentfolder, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.task"))
                                {
                                    Exportindividualtask(ref service, item, ref psPropertySet, destination, parentfolder, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    Write_trace("Entered ipm.schedule.meeting RecursiveContact");
                                    Exportindividualmeeting(ref service, item, ref psPropertySet, destination, parentfolder, itemclass, ref error);
                                }

                                else
                                {
                                    try
                                    {
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        // Unmatched classes are cast to EmailMessage and written
                                        // as ".eml". An item that is not an EmailMessage throws
                                        // here and is written by the catch below instead.
                                        EmailMessage message = (EmailMessage)item;
                                        // A null subject is replaced with "No Subject" so that
                                        // writemailbytearray always receives a name.
                                        if (message.Subject == null)
                                        {
                                            writemailbytearray(message.MimeContent.Content, "No Subject", ".eml", destination, parentfolder, "",response.Item.Id.UniqueId);
                                        }
                                        else
                                        {
                                            writemailbytearray(message.MimeContent.Content, message.Subject, ".eml", destination, parentfolder, "", response.Item.Id.UniqueId);
                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                        // The fallback writes the item's MimeContent directly,
                                        // with its lower-cased class appended to the subject. For
                                        // example, "Report" of class "ipm.post" becomes
                                        // "Reportipm.post".
                                        if (response.Item.Subject == null)
                                        {
                                            writemailbytearray(response.Item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, parentfolder, "", response.Item.Id.UniqueId);
                                        }
                                        else
                                        {
                                            writemailbytearray(response.Item.MimeContent.Content, response.Item.Subject + itemclass.ToLower(), ".eml", destination, parentfolder, "", response.Item.Id.UniqueId);
                                        }
                                        error = ex.Message;
                                        Write_trace("unknown item in recursiveExportmimecontact" + ex.ToString());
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

                        // An overall Error result also sends the page to Exportonbatchfailure,
                        // after any successful responses above have been handled.
                        if (responses.OverallResult == ServiceResult.Error)
                        {
                         Write_trace("Enetred batchfailure updateon ServiceResult.Error");
                         Exportonbatchfailure(ref service, ref Contactfol, offset, destination, parentfolder, ref error);
                        }
                    }
                    // The offset moves by the number of items actually returned. Pages of 100, 100
                    // and 40 give offsets 100, 200 and 240, and the loop ends when MoreAvailable
                    // is false.
                    iv.Offset += findResults.Items.Count;
                    offset = iv.Offset;
                    Write_trace("offset movement " + offset.ToString());

                }
                while (findResults.MoreAvailable);

                // Each child's path is parentfolder plus '/' plus its display name, kept in a
                // separate variable, so siblings do not build on each other.
                foreach (Folder childFolder in Contactfol.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        if (!parentfolder.EndsWith("/"))
                        {
                            parentfolder = parentfolder + "/";
                        }
                        string folderclass = "";
                        try
                        {
                            folderclass = childFolder.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        // Same default as in recursiveExportFolders: a missing or one-character
                        // class becomes "IPF.Note".
                        if (folderclass.Length <= 1)
                        {
                            folderclass = "IPF.Note";
                        }
                        string childfolderdisplay = parentfolder + childFolder.DisplayName;
                        write_todestination(destination, childfolderdisplay, folderclass);
                        Write_trace("Entered backup mails for folder" + childfolderdisplay);
                        recursiveExportMIMEContact(ref service, childFolder, destination, childfolderdisplay, ref error);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in recursive folder Contact" + ex.ToString());
                    }

                }

            }
            catch (Exception ex)
            {
                Write_trace("Error " + ex.ToString());

            }

        }


        /// <summary>
        /// Records one top-level folder at the destination with its display name and class, then
        /// exports it through ExportMAILFolders. The error text that comes back is not returned to
        /// the caller.
        /// </summary>
        public static void backupEWSmails(ref ExchangeService objservice, ref Folder folder, string destination_folder)
        {
            try
            {

                string error = "";
                write_todestination(destination_folder, folder.DisplayName, folder.FolderClass);
                ExportMAILFolders(ref objservice, ref folder, destination_folder, ref error);
            }
            catch (Exception ex)
            {
                Write_trace("Error " + ex.ToString());

            }


        }
        /// <summary>
        /// Decides between a full and an incremental run and names the archive to write. The run is
        /// full when the ini or the base archive dstzip is missing, when Backup/Count is empty,
        /// when Count is 15, or when anything throws. This includes a Count that is not a number.
        /// Otherwise the run is incremental and the archive name carries the count.
        /// </summary>
        public static void checkforstatus(string inipath, ref string dstzip, ref string zipfile, ref string status)
        {
            try
            {
                string count = "";
                // Count is read only if the ini exists; otherwise count stays empty.
                if (System.IO.File.Exists(inipath))
                {
                    StringBuilder inibuilder = new StringBuilder(2550);
                    GetPrivateProfileString("Backup", "Count", "", inibuilder, 2550, inipath);
                    count = inibuilder.ToString();
                }
                Write_trace("inipath in checkforstatus" + inipath);
                Write_trace("inipath in checkforstatus dstzip" + dstzip);
                if (!System.IO.File.Exists(inipath))
                {

                    zipfile = dstzip;
                    Write_trace("Setting for zipfile1" + zipfile);
                    status = "FULL_BACKUP";
                    return;
                }
                Write_trace("inipath Exists" + inipath);
                if (!System.IO.File.Exists(dstzip))
                {

                    zipfile = dstzip;
                    Write_trace("Setting for zipfile1" + zipfile);
                    status = "FULL_BACKUP";
                    return;
                }
                Write_trace("dstzip Exists -1" + zipfile);
                Write_trace("dstzip Exists -2" + dstzip);
                if (count.Length > 0)
                {
                    // Once the counter reaches 15, the next run is full again and starts a new
                    // set.
                    if (Convert.ToInt32(count) == 15)
                    {
                        zipfile = dstzip;
                        status = "FULL_BACKUP";
                    }
                    else
                    {
                        string zip_temp = dstzip.Substring(0, dstzip.Length - 4);
                        zip_temp = zip_temp + "_inc_" + count;
                        zip_temp += ".ofl";
                        zipfile = zip_temp;
                        status = "INC_BACKUP";
                    }
                }
                else
                {
                    zipfile = dstzip;
                    status = "FULL_BACKUP";
                }
            }
            catch (System.Exception ex)
            {
                // Any failure falls back to a full run into dstzip.
                zipfile = dstzip;
                status = "FULL_BACKUP";
                Write_trace("Error in checkforstatus " + ex.ToString());
            }
        }

        /// <summary>
        /// Removes a directory and everything under it; any failure, such as the directory not
        /// existing, is swallowed.
        /// </summary>
        public static void DeleteDirectory(string destination)
        {
            try
            {
                System.IO.Directory.Delete(destination, true);
            }
            catch (System.Exception ex)
            { }
        }
        public static void write_inilinc(string destination, string linczip, string lincmeta)
        {
            try
            {
                int n;
                n = linczip.LastIndexOf('\\');
                // A backslash at index 0, or no backslash at all, leaves the name unchanged.
                if (n > 0)
                {
                    linczip = linczip.Substring(n);
                }
                n = lincmeta.LastIndexOf('\\');
                if (n > 0)
                {
                    lincmeta = lincmeta.Substring(n);
                }
                string lincentry = linczip + "\b" + lincmeta;
                StringBuilder inibuilder = new StringBuilder(2550);
                GetPrivateProfileString("Backup", "Linc", "", inibuilder, 2550, destination + "\\backup.ini");
                string linclist = inibuilder.ToString();
                // An existing list gets the new entry appended after '#'; an empty list starts
                // with it.
                if (linclist.Length > 0)
                {
                    linclist = linclist + "#" + lincentry;
                }
                else
                {
                    linclist = lincentry;
                }
                WritePrivateProfileString("Backup", "Linc", linclist, destination + "\\backup.ini");
            }
            catch (System.Exception ex)
            { }
        }
        /// <summary>
        /// Deletes every path in the list that exists, ignoring individual failures, so the
        /// remaining files are still attempted.
        /// </summary>
        public static void Delete_file(List<string> filelist)
        {
            try
            {
                foreach (string x in filelist)
                {
                    if (System.IO.File.Exists(x))
                    {
                        try
                        {
                            System.IO.File.Delete(x);
                        }
                        catch (System.Exception ex)
                        { }
                    }
                }
            }
            catch (System.Exception ex)
            { }
        }
        public static void full_linc(string destination)
        {
            try
            {
                string file_path = "";
                int n = destination.LastIndexOf('\\');
                if (n > 0)
                { file_path = destination.Substring(0, n); }
                destination = destination.Replace(".ofl", ".linc");
                using (ZipFile zipfile = new ZipFile(destination))
                {

                    // A threshold of -1 turns off DotNetZip's parallel deflate, and Zip64 is used
                    // only when the archive's size requires it.
                    zipfile.ParallelDeflateThreshold = -1;
                    zipfile.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    if (System.IO.File.Exists(file_path + "\\Metadata.dat"))
                    {
                        zipfile.AddItem(file_path + "\\Metadata.dat", "");
                    }
                    zipfile.Save();
                }
            }
            catch (System.Exception ex)
            {

            }
        }
        /// <summary>
        /// Finishes an incremental run. It serializes Guid_hash into Metadata_inc_&lt;Count&gt;.dat
        /// and adds that file and the run's archive (destination_temp) to the set's .linc zip. It
        /// then deletes those files from disk and records the pair in the Linc list. It reads Count
        /// before backupmailbox increments it, so the names match the archive chosen by
        /// checkforstatus.
        /// </summary>
        public static void inc_linc(string destination, string zipuser)
        {
            try
            {

                BinaryFormatter formatter = new BinaryFormatter();
                StringBuilder inibuilder = new StringBuilder(2550);
                GetPrivateProfileString("Backup", "Count", "", inibuilder, 2550, destination + "\\backup.ini");
                string count = inibuilder.ToString();
                // CreateNew throws if the metadata file already exists, and the outer catch then
                // skips the whole method.
                System.IO.FileStream fs = new System.IO.FileStream(destination + "\\Metadata_inc_" + count + ".dat",
                                                                System.IO.FileMode.CreateNew,
                                                                System.IO.FileAccess.ReadWrite);
                if (fs != null)
                {
                    System.IO.StreamWriter file = new System.IO.StreamWriter(fs);
                    if (file != null)
                    {
                        // BinaryFormatter writes Guid_hash straight to the underlying stream, so
                        // the StreamWriter adds no text of its own.
                        formatter.Serialize(file.BaseStream, Guid_hash);
                        file.Close(); 
                        fs.Close();
                    }
                    else if (fs != null)
                    {
                        fs.Close();
                    }
                    
                }
                List<string> filelist = new List<string>();
                int n = zipuser.LastIndexOf("_inc_");
                if (n > 0)
                {
                    string zipfile_root = zipuser.Substring(0, n);
                    if (zipfile_root.Length > 0)
                    {
                        zipfile_root = zipfile_root + ".linc";
                    }
                    using (ZipFile zipfile_inc = new ZipFile(zipfile_root))
                    {
                        zipfile_inc.ParallelDeflateThreshold = -1;
                        zipfile_inc.UseZip64WhenSaving = Zip64Option.AsNecessary;
                        try
                        {
                            Write_trace("Adding zipfile to linc" + destination_temp);
                            // AddItem throws when an entry of that name is already in the zip, and
                            // UpdateItem replaces it instead.
                            zipfile_inc.AddItem(destination_temp, "");
                            filelist.Add(destination_temp);
                        }
                        catch (System.Exception ex)
                        {
                            zipfile_inc.UpdateItem(destination_temp, "");
                            filelist.Add(destination_temp);
                        }
                        try
                        {
                            Write_trace("Adding zipfile to linc " + destination + "\\Metadata_inc_" + count + ".dat");
                            zipfile_inc.AddItem(destination + "\\Metadata_inc_" + count + ".dat", "");
                            filelist.Add(destination + "\\Metadata_inc_" + count + ".dat");
                        }
                        catch (System.Exception ex)
                        {

                            zipfile_inc.UpdateItem(destination + "\\Metadata_inc_" + count + ".dat", "");
                        }
                        try
                        {
                            // A failed Save is logged, and the files stay on disk.
                            zipfile_inc.Save();
                        }
                        catch (System.Exception ex)
                        {
                            Write_trace("error in linc zip " + ex.ToString());
                            filelist.Clear();
                        }
                        // The archive and metadata file are removed from disk once the .linc zip
                        // holding them is saved. The metadata file is on the list only when
                        // AddItem succeeded for it.
                        Delete_file(filelist);
                        try
                        {
                            filelist.Clear();
                        }
                        catch (System.Exception ex)
                        { }

                    }
                }
                // The pair is recorded even when the archive name holds no "_inc_" and no zip was
                // written.
                write_inilinc(destination, destination_temp, destination + "\\Metadata_inc_" + count + ".dat");


            }
            catch (System.Exception ex)
            {

            }
        }

        /// <summary>
        /// Runs one mailbox backup. It sets inipath to backup.ini beside destination, picks a full
        /// or incremental run, and exports each top-level folder under the message root except
        /// "Journal". It then saves the collected Guid_hash and updates the counter. On a full run
        /// the backup folder is emptied and recreated first. If destination has no backslash,
        /// inipath keeps its previous value.
        /// </summary>
        public static void backupmailbox(ref ExchangeService service, ref FolderId gpInbox, ref Mailbox gpmailbox, string username, string destination)
        {
            try
            {
                string ini_path = "";
                string destination_private = destination;
                int n = destination.LastIndexOf('\\');
                if (n > 0)
                {
                    ini_path = destination.Substring(0, n);
                    inipath = ini_path + "\\backup.ini";
                }

                string tempdest_name = "";
                string status = "";
                // checkforstatus chooses the archive name (tempdest_name) and the mode;
                // destination is only read there.
                checkforstatus(inipath, ref destination, ref tempdest_name, ref status);
                Write_trace("Status for backup " + status);
                if (status == "FULL_BACKUP")
                {
                    destination_temp = tempdest_name;
                    inc_status = "FULL_BACKUP";
                    Write_trace("Deleting Direcory for backup " + ini_path);
                    // A full run clears the backup set folder and recreates it, and it stops if
                    // the directory still does not exist.
                    DeleteBackupsetfolder(ini_path + "\\");
                    System.IO.Directory.CreateDirectory(ini_path + "\\");
                    if (!System.IO.Directory.Exists(ini_path))
                    {
                        Write_trace("Direcory doestnot exists " + ini_path);
                        return;
                    }
                    settimezone();
                }
                else
                {
                    destination_temp = tempdest_name;
                    inc_status = "INC_BACKUP";
                }
                Write_trace("destination_temp after checkforstatus" + destination_temp);
                gpmailbox = new Mailbox(username);
                // The walk starts at the message folder root of the named mailbox, and only its
                // direct children are visited here.
                gpInbox = new FolderId(WellKnownFolderName.MsgFolderRoot, gpmailbox);//FolderId
                Folder rootfolder = Folder.Bind(service, gpInbox);
                Console.WriteLine("The " + rootfolder.DisplayName + " has " + rootfolder.ChildFolderCount + " child folders.");
                rootfolder.Load();
                Write_trace("started Backup of Mails for Mailbox" + username);
                foreach (Folder topfolder in rootfolder.FindFolders(new FolderView(int.MaxValue)))
                {
                    Folder folder = topfolder;
                    // Once the shared error count reaches nCount, the remaining folders are
                    // skipped.
                    if (nErrorcount >= nCount)
                    {
                        break;
                    }
                    if (topfolder.DisplayName == "Journal")
                    {
                        continue;
                    }
                    // Every folder is written into the archive chosen by checkforstatus.
                    // destination keeps that name for the metadata step below.
                    if (destination_temp.Length > 0)
                    {
                        destination = destination_temp;
                    }

                    Write_trace("Entered backup mails for folder" + topfolder.DisplayName);
                    backupEWSmails(ref service, ref folder, destination);

                }
                // Metadata and the counter are updated only when the run collected at least one
                // Guid_hash entry.
                if (Guid_hash.Count > 0)
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    int m = destination.LastIndexOf("\\");
                    if (m > 0)
                    {
                        try
                        {
                            string root = destination.Substring(0, m);
                            StringBuilder inibuilder = new StringBuilder(2550);
                            GetPrivateProfileString("Backup", "Count", "", inibuilder, 2550, root + "\\backup.ini");
                            string count = inibuilder.ToString();
                            // An empty Count starts the counter at "1". Otherwise the incremental
                            // .linc is built with the current count, and the count is raised by
                            // one. For example, Count 3 produces Metadata_inc_3.dat and leaves
                            // Count at 4.
                            if (count.Length <= 0)
                            {
                                WritePrivateProfileString("Backup", "Count", "1", root + "\\backup.ini");
                            }
                            else
                            {
                                int local_count = Convert.ToInt32(count);
                                inc_linc(root, destination);
                                local_count++;
                                WritePrivateProfileString("Backup", "Count", local_count.ToString(), root + "\\backup.ini");

                            }
                            // On a full run, Metadata.dat is written beside the archive, and
                            // full_linc then builds the .linc from the original destination path.
                            // CreateNew fails if Metadata.dat already exists, and the error is
                            // logged.
                            if (!(inc_status == "INC_BACKUP"))
                            {
                                System.IO.FileStream fs = new System.IO.FileStream(root + "\\Metadata.dat",
                                                                                System.IO.FileMode.CreateNew,
                                                                                System.IO.FileAccess.ReadWrite);
                                if (fs != null)
                                {
                                    System.IO.StreamWriter file = new System.IO.StreamWriter(fs);
                                    if (file != null)
                                    {
                                        formatter.Serialize(file.BaseStream, Guid_hash);
                                        file.Close();
                                        fs.Close();
                                    }
                                    else if (fs != null)
                                    {
                                        fs.Close();
                                    }
                                    full_linc(destination_private);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in hash Metadata" + ex.ToString());
                        }
                    }
                }
                Write_trace("Completed Backup of Mails for Mailbox" + username);
            }
            catch (Exception ex)
            {
                Write_trace("Error " + ex.ToString());
            }
        }


        /// <summary>
        /// Returns the first child of parentFolderId whose display name matches folderName,
        /// ignoring case. If none matches, it creates and saves a folder with that name and class.
        /// It returns null if the search or the save throws.
        /// </summary>
        private static Folder GetFolder(FolderId parentFolderId, string folderName, string folderType, ref ExchangeService m_exchangeService)
        {
            try
            {
                foreach (Folder folder in m_exchangeService.FindFolders(parentFolderId, new FolderView(Int32.MaxValue)).Where(folder => { return (folderName.Equals(folder.DisplayName, StringComparison.InvariantCultureIgnoreCase)); }))
                {
                    return (folder);
                }
                Folder newFolder = new Folder(m_exchangeService);
                newFolder.DisplayName = folderName;
                newFolder.FolderClass = folderType;
                try
                {
                    newFolder.Save(parentFolderId);
                    return (newFolder);
                }
                catch (System.Exception ex)
                { Write_trace("Error " + ex.ToString()); }
            }
            catch (Exception ex)
            {
                Write_trace("Error " + ex.ToString());
            }
            return null;

        }



        /// <summary>
        /// Same lookup-or-create as GetFolder, but for direct children of the message folder root.
        /// A failure during the search propagates to the caller; only a failed save is caught and
        /// logged.
        /// </summary>
        private static Folder GetTopLevelFolder(string folderName, string folderType, ref ExchangeService m_exchangeService)
        {
            foreach (Folder folder in m_exchangeService.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(Int32.MaxValue)).Where(folder => { return (folderName.Equals(folder.DisplayName, StringComparison.InvariantCultureIgnoreCase)); }))
            {
                return (folder);
            }
            Folder newFolder = new Folder(m_exchangeService);
            newFolder.DisplayName = folderName;
            newFolder.FolderClass = folderType;
            try
            {
                newFolder.Save(WellKnownFolderName.MsgFolderRoot);
                return (newFolder);
            }
            catch (System.Exception ex)
            { Write_trace("Error " + ex.ToString()); }
            return null;

        }

        /// <summary>
        /// Resolves a slash-separated path one segment at a time. The first segment is found or
        /// created under the message folder root, and each later one under the folder before it.
        /// For example, "Inbox/Projects" resolves Inbox at the root, then Projects inside it. Empty
        /// segments from doubled slashes are skipped, and the class is used for every folder that
        /// has to be created.
        /// </summary>
        public static Microsoft.Exchange.WebServices.Data.Folder createfolder(string ewsFolderPath, string folderType, ref ExchangeService m_service)
        {
            string[] folders = ewsFolderPath.Split('/');
            Folder parentFolder = null;
            Folder foldertemp = null;
            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i] != "")
                {
                    if (i == 0)
                    {
                        // root folder 
                        parentFolder = GetTopLevelFolder(folders[i], folderType, ref m_service);
                        foldertemp = parentFolder;
                    }
                    else
                    {
                        foldertemp = GetFolder(parentFolder.Id, folders[i], folderType, ref m_service);
                        parentFolder = foldertemp;
                    }
                }
            }
            return foldertemp;
        }
        /// <summary>
        /// Returns the folder for a path from the folderhash cache, creating it on the server and
        /// caching it on a miss. A given path is therefore resolved on the server at most once
        /// while it stays cached.
        /// </summary>
        public static void checkforfolderid(string folderpath, string folderType, ref ExchangeService service_local, ref Folder folder)
        {
            try
            {
                Folder cached = null;
                try
                {
                    // A failed lookup is treated like a miss.
                    cached = (Folder)folderhash[folderpath];
                }
                catch (System.Exception ex)
                { }
                if (cached == null)
                {
                    // If Add throws, for example because the key is already present, the outer
                    // catch swallows it after folder has been set.
                    folder = createfolder(folderpath, folderType, ref service_local);
                    folderhash.Add(folderpath, folder);
                }
                else
                {
                    folder = cached;
                }
            }
            catch (System.Exception ex)
            {

            }
        }

    }


}
