/*
 * Exports a mailbox folder and every folder below it to a local destination, one item at a time.
 * Each of the three methods pages through a folder's items 100 at a time and binds each page in
 * one batch request with a fixed property set. Every item is then routed by its item class to an
 * exporter for its type, and anything unmatched is written as raw MIME to an .eml file. A page
 * whose batch fails as a whole goes to Exportonbatchfailure with its starting offset. After the
 * items, each subfolder is recorded with write_todestination and then walked by
 * recursiveExporttaskITEM. All three methods share the static counter nErrorcount and stop paging
 * once it reaches nCount, and the latest failure message is passed back through error.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.Collections.Generic;
using System.Xml;
namespace office365lib
{
    /// <summary>
    /// The contact fields that ImportContactDetail records from a vCard for CreateContact.
    /// </summary>
    public enum ContactSchemaProperties
    {
        DisplayName, CompanyName, Department, EmailAddress1, EmailAddress2, EmailAddress3,
        BusinessPhone, HomePhone, MobilePhone, BusinessAddress, HomeAddress, OfficeLocation
    }

    public partial class office365bkp
    {
        // Error limit every export loop checks before a page; writemailbytearray sets nErrorcount
        // to 5001 on a full disk so that it passes the limit.
        public static int nErrorcount;
        public static int nCount = 5000;
        public static int itemnumber, errornumber, zipcount;
        // The rollover code names the first extra archive part _1.
        public static int countzip = 1;
        public static bool bzipdivide;
        public static long Totalitems;
        public static string inipath = "", destination_temp = "", inc_status = "", sTotalfilepath = "", splitfolderpath = "", splitfoldercontent = "", filepath_trace = "";
        // Entry name or folder path to item id or folder class; written to Metadata.dat.
        public static System.Collections.Hashtable Guid_hash = new System.Collections.Hashtable();
        // The same map, handed in by the caller for a restore.
        public static System.Collections.Hashtable Guid_restore = new System.Collections.Hashtable();
        // Folder path to Folder, for the restore.
        public static System.Collections.Hashtable folderhash = new System.Collections.Hashtable();

        private static int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath)
        {
            return Win32.Kernel32.GetPrivateProfileString(section, key, def, retVal, size, filePath);
        }
        private static bool WritePrivateProfileString(string section, string key, string val, string filePath)
        {
            return Win32.Kernel32.WritePrivateProfileString(section, key, val, filePath);
        }
        /// <summary>
        /// Records a vCard line that uploaditemcontact does not handle itself. ORG holds
        /// company;department, an e-mail address takes the first free slot, and an address keeps
        /// the value as read (PO box;extended;street;city;region;postal code;country). Other keys
        /// are left alone.
        /// </summary>
        private static void ImportContactDetail(Dictionary<ContactSchemaProperties, string> details, string key, string value, System.IO.StreamReader reader)
        {
            if (key == "FN" || key.StartsWith("FN;"))
            {
                details[ContactSchemaProperties.DisplayName] = value;
            }
            else if (key.StartsWith("ORG"))
            {
                string[] org = value.Split(';');
                details[ContactSchemaProperties.CompanyName] = org[0];
                if (org.Length > 1)
                    details[ContactSchemaProperties.Department] = org[1];
            }
            else if (key.StartsWith("EMAIL"))
            {
                foreach (ContactSchemaProperties slot in new[] { ContactSchemaProperties.EmailAddress1, ContactSchemaProperties.EmailAddress2, ContactSchemaProperties.EmailAddress3 })
                {
                    if (!details.ContainsKey(slot))
                    {
                        details[slot] = value;
                        break;
                    }
                }
            }
            else if (key.StartsWith("TEL;TYPE=") && !key.Contains("FAX"))
            {
                if (key.StartsWith("TEL;TYPE=WORK"))
                    details[ContactSchemaProperties.BusinessPhone] = value;
                else if (key.StartsWith("TEL;TYPE=HOME"))
                    details[ContactSchemaProperties.HomePhone] = value;
                else if (key.StartsWith("TEL;TYPE=CELL"))
                    details[ContactSchemaProperties.MobilePhone] = value;
            }
            else if (key.StartsWith("ADR;TYPE=WORK"))
            {
                details[ContactSchemaProperties.BusinessAddress] = value;
            }
            else if (key.StartsWith("ADR;TYPE=HOME"))
            {
                details[ContactSchemaProperties.HomeAddress] = value;
            }
            else if (key.StartsWith("X-MS-OFFICE"))
            {
                details[ContactSchemaProperties.OfficeLocation] = value;
            }
        }

        /// <summary>
        /// Sets on the contact what ImportContactDetail recorded and what the .vcfprop XML of
        /// Exportindividualcontact holds, then saves it as uploaditemtask does: into Contacts and
        /// on to Deleted Items when deleteditems, otherwise into folder, or as an update when the
        /// contact was bound from Guid_restore.
        /// </summary>
        private static void CreateContact(ExchangeService service, Dictionary<ContactSchemaProperties, string> details, FolderId folder, ref Contact contact, string zipfilename, string contactprop, bool deleteditems)
        {
            string value;
            if (details.TryGetValue(ContactSchemaProperties.DisplayName, out value))
                contact.DisplayName = value;
            if (details.TryGetValue(ContactSchemaProperties.CompanyName, out value))
                contact.CompanyName = value;
            if (details.TryGetValue(ContactSchemaProperties.Department, out value))
                contact.Department = value;
            if (details.TryGetValue(ContactSchemaProperties.EmailAddress1, out value))
                contact.EmailAddresses[EmailAddressKey.EmailAddress1] = value;
            if (details.TryGetValue(ContactSchemaProperties.EmailAddress2, out value))
                contact.EmailAddresses[EmailAddressKey.EmailAddress2] = value;
            if (details.TryGetValue(ContactSchemaProperties.EmailAddress3, out value))
                contact.EmailAddresses[EmailAddressKey.EmailAddress3] = value;
            if (details.TryGetValue(ContactSchemaProperties.BusinessPhone, out value))
                contact.PhoneNumbers[PhoneNumberKey.BusinessPhone] = value;
            if (details.TryGetValue(ContactSchemaProperties.HomePhone, out value))
                contact.PhoneNumbers[PhoneNumberKey.HomePhone] = value;
            if (details.TryGetValue(ContactSchemaProperties.MobilePhone, out value))
                contact.PhoneNumbers[PhoneNumberKey.MobilePhone] = value;
            if (details.TryGetValue(ContactSchemaProperties.BusinessAddress, out value))
                contact.PhysicalAddresses[PhysicalAddressKey.Business] = ContactAddress(value);
            if (details.TryGetValue(ContactSchemaProperties.HomeAddress, out value))
                contact.PhysicalAddresses[PhysicalAddressKey.Home] = ContactAddress(value);
            if (contactprop.Length > 0)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(contactprop);
                    foreach (XmlNode cn in doc.DocumentElement.ChildNodes)
                    {
                        if (cn.InnerText.Length == 0)
                            continue;
                        if (cn.Name == "yomigivenname")
                            contact.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x802C, MapiPropertyType.String), cn.InnerText);
                        else if (cn.Name == "yomisurname")
                            contact.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x802D, MapiPropertyType.String), cn.InnerText);
                        else if (cn.Name == "hobby")
                            contact.SetExtendedProperty(new ExtendedPropertyDefinition(0x3A43, MapiPropertyType.String), cn.InnerText);
                        else if (cn.Name == "school")
                            contact.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x80E9, MapiPropertyType.String), cn.InnerText);
                        else if (cn.Name == "location")
                            contact.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Appointment, 0x8208, MapiPropertyType.String), cn.InnerText);
                    }
                }
                catch (Exception ex)
                {
                    Write_trace("Error in contact properties " + zipfilename + " " + ex.ToString());
                }
            }
            if (deleteditems)
            {
                try
                {
                    contact.Save(WellKnownFolderName.Contacts);
                    contact.Delete(DeleteMode.MoveToDeletedItems);
                }
                catch (Exception ex)
                {
                    Write_trace("Deleted items contact creation Error" + ex.ToString());
                }
                return;
            }
            try
            {
                contact.Save(folder);
            }
            catch (Exception ex)
            {
                try
                {
                    contact.Update(ConflictResolutionMode.AutoResolve);
                }
                catch (Exception)
                {
                    Write_trace("Error in CreateContact " + ex.ToString());
                }
            }
        }

        // PO box;extended;street;city;region;postal code;country
        private static PhysicalAddressEntry ContactAddress(string value)
        {
            string[] parts = value.Split(';');
            PhysicalAddressEntry entry = new PhysicalAddressEntry();
            if (parts.Length >= 7)
            {
                entry.Street = parts[2];
                entry.City = parts[3];
                entry.State = parts[4];
                entry.PostalCode = parts[5];
                entry.CountryOrRegion = parts[6];
            }
            return entry;
        }

        /// <summary>
        /// Records the machine's time zone under [Backup] TimeZone in inipath.
        /// </summary>
        public static void settimezone()
        {
            WritePrivateProfileString("Backup", "TimeZone", TimeZoneInfo.Local.Id, inipath);
        }
        /// <summary>
        /// Backs up one folder and everything below it. parentfoler is the folder's path relative
        /// to destination. It serves both as the output location for this folder's items and as the
        /// prefix for subfolder paths. Exceptions from the body are caught and traced rather than
        /// rethrown, so failures show up only through nErrorcount, the trace log and the message
        /// left in error.
        /// </summary>
        private static void recursiveExporttaskITEM(ref ExchangeService service, Folder folder, string destination, string parentfoler, ref string error)
        {
            try
            {
                    Write_trace("Entered recursiveExporttaskITEM for folder "+parentfoler);
                    // Pages hold 100 items, and view.Offset moves forward by the number of items
                    // each page returned. For 250 items the pages start at 0, 100 and 200. The
                    // last page returns 50, the offset ends at 250 and MoreAvailable is false.
                    ItemView view = new ItemView(100);
                    // offset mirrors view.Offset and is what Exportonbatchfailure receives. It
                    // changes only at the bottom of the loop, so during a page it holds that
                    // page's starting position.
                    int offset = 0;
                    FindItemsResults<Item> findResults = null;
                            do
                            {
                                // Checked before each page. Once the shared error count reaches
                                // nCount, paging stops. The break leaves only the item loop, so
                                // subfolders are still visited, and each of them breaks here at
                                // once before descending further.
                                if (nErrorcount >= nCount)
                                {
                                    Write_trace("nErrorcount reached breaking recursiveExporttaskITEM");
                                    break;
                                }
                                // FindItems returns only ids and summary properties for the
                                // current page. Full properties, including MIME content, come from
                                // the BindToItems call below.
                                findResults = folder.FindItems(view);
                             
                                // An empty folder skips item paging entirely but still goes on to
                                // its subfolders.
                                if (findResults.TotalCount <= 0)
                                {  break; }
                                // The properties requested for every bound item, also passed by
                                // ref to each exporter. ItemClass drives the dispatch below, and
                                // MimeContent is what the .eml fallback writes out.
                                PropertySet props = new PropertySet(ItemSchema.ItemClass, ItemSchema.MimeContent, ItemSchema.Subject, TaskSchema.StartDate, TaskSchema.Owner, TaskSchema.Mileage, ItemSchema.LastModifiedName, TaskSchema.DueDate, TaskSchema.TotalWork, TaskSchema.PercentComplete, TaskSchema.Owner, ItemSchema.LastModifiedName, TaskSchema.Mileage, ItemSchema.ReminderDueBy, ItemSchema.IsReminderSet, ItemSchema.Importance, ItemSchema.Id);

                                ServiceResponseCollection<GetItemResponse> itemResponses = null;
                                try
                                {
                                    // One batch request covers the whole page of ids. If the call
                                    // throws, itemResponses stays null and the page is handled by
                                    // the fallback below.
                                    itemResponses = service.BindToItems(findResults.Select(item => item.Id), props);
                                }
                                catch (Exception e)
                                {
                                    Write_trace("batch item response failed"+e.ToString());
                                }
                                if (itemResponses == null)
                                {
                                    Write_trace("Enetred batchfailure update");
                                    // Exportonbatchfailure receives the folder and this page's
                                    // starting offset instead of any bound items.
                                    Exportonbatchfailure(ref service, ref folder, offset, destination, parentfoler, ref error);
                                }
                                else
                                {if (itemResponses.OverallResult == ServiceResult.Success || itemResponses.OverallResult == ServiceResult.Warning)
                                    {

                                        // Runs only when the batch result is Success or Warning,
                                        // and each response carries one bound item. If a response
                                        // has no item, the item throws inside the try and is
                                        // printed, traced and counted.
                                        foreach (GetItemResponse iRes in itemResponses)
                                        {
                                            try
                                            {
                                                Item item = iRes.Item;
                                                string itemclass = item.ItemClass;
                                                // Matching uses substrings of the lowercased item
                                                // class, and the first match wins. IPM.Note.SMIME
                                                // goes to the notes exporter. IPM.TaskRequest.Accept
                                                // contains ipm.task, so it goes to the task
                                                // exporter. Every exporter gets the same property
                                                // set, destination and folder path.
                                                if (itemclass.ToLower().Contains("ipm.note"))
                                                {
                                                    Exportindividualnotes(ref service, item, ref props, destination, parentfoler, ref error);
                                                }
                                                else if (itemclass.ToLower().Contains("ipm.appointment"))
                                                {
                                                    Exportindividualappointment(ref service, item, ref props, destination, parentfoler, ref error);
                                                }
                                                else if (itemclass.ToLower().Contains("ipm.contact"))
                                                {
                                                    Exportindividualcontact(ref service, item, ref props, destination, parentfoler, ref error);
                                                }
                                                else if (itemclass.ToLower().Contains("ipm.task"))
                                                {
                                                    Exportindividualtask(ref service, item, ref props, destination, parentfoler, ref error);
                                                }
                                                else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                                {
                                                    Write_trace("Entered ipm.schedule.meeting RecursiveTask");
                                                    // Meeting items get their own try. A failure here
                                                    // counts toward nErrorcount and stores its message
                                                    // in error, which the other exporter calls do not do
                                                    // at this level. The original item class is passed
                                                    // along as well.
                                                    try
                                                    {
                                                        Exportindividualmeeting(ref service, item, ref props, destination, parentfoler,itemclass, ref error);
                                                    }
                                                    catch (Exception e) { error = e.Message; nErrorcount++; Write_trace("unknown item"); }

                                                }
                                               
                                                else
                                                {
                                                    try
                                                    {
                                                        
                                                        // Any other class is saved as raw MIME in an .eml
                                                        // file named from the subject plus the lowercased
                                                        // class, with the item's unique id as the last
                                                        // argument. A missing subject becomes No Subject.
                                                        // For example, subject Report with class IPM.Post
                                                        // gives the name Reportipm.post.
                                                        Write_trace("unknown item class "+itemclass.ToLower());
                                                        // The cast throws for items that are not email
                                                        // messages. The catch below then writes the same
                                                        // MIME content through the base Item.
                                                        EmailMessage message = (EmailMessage)item;
                                                        if (message.Subject == null)
                                                            writemailbytearray(message.MimeContent.Content, "No Subject"+itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                        else
                                                            writemailbytearray(message.MimeContent.Content, message.Subject+itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Fallback for items the cast or first write
                                                        // rejected. Only a failure here increments
                                                        // nErrorcount. error receives the first failure's
                                                        // message even when this fallback succeeds.
                                                        try
                                                        {
                                                            if (item.Subject == null)
                                                                writemailbytearray(item.MimeContent.Content, "No Subject"+itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                            else
                                                                writemailbytearray(item.MimeContent.Content, item.Subject+itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                        }
                                                        catch (Exception e) { nErrorcount++; Write_trace("Error exporting unknown item " + e.ToString()); }
                                                        error = ex.Message;
                                                    }
                                                }

                                            }
                                            catch (System.Exception e)
                                            {
                                                // Per-item failures caught here are printed, traced
                                                // and counted toward nErrorcount, and the loop moves
                                                // on to the next item.
                                                Console.WriteLine("Exception while getting a message: {0}", e.Message);
                                                Write_trace("Error in recursiveExporttaskITEM " + e.ToString());
                                                nErrorcount++;
                                                error = e.Message;
                                            }
                                        }
                                    }
                                // With an Error result, the per-item loop above is skipped and the
                                // whole page goes to Exportonbatchfailure. In the EWS Managed API,
                                // this result means at least one response in the batch failed,
                                // even if others succeeded.
                                if (itemResponses.OverallResult == ServiceResult.Error)
                                {
                                    Exportonbatchfailure(ref service, ref folder, offset, destination, parentfoler, ref error);
                                }
                                }
                                // Advances past the items actually returned, even when the page
                                // went through the failure path, so the next request starts at the
                                // following page.
                                view.Offset += findResults.Items.Count;
                                offset = view.Offset;
                                Write_trace("offset movement " + offset);
                            } while (findResults.MoreAvailable);
                      // A FolderView of Int32.MaxValue asks for all direct subfolders in one call.
                      // Subfolders are walked only after all item pages. Each one runs in its own
                      // try, so a failing subfolder does not stop its siblings.
                      foreach (Folder fol in folder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                    {
                        try
                        {
                            // Appends the separator once. Because the parameter itself changes,
                            // later subfolders reuse it. For parentfoler Tasks and subfolder
                            // Archive, the path becomes Tasks/Archive.
                            if (!parentfoler.EndsWith("/"))
                                parentfoler = parentfoler + "/";
                            string subfolderpath = parentfoler + fol.DisplayName;
                            string Folderclass = "";
                            try
                            {
                                // If FolderClass is unset, calling ToString on it throws, and the
                                // catch leaves Folderclass empty.
                                Folderclass = fol.FolderClass.ToString();
                            }
                            catch (Exception e)
                            { Write_trace("error in FolderClass " + e.ToString()); }
                            // An empty or one-character class defaults to IPF.Note.
                            if (Folderclass.Length <= 1)
                                Folderclass = "IPF.Note";
                            // The subfolder is recorded at the destination with its class before
                            // any of its items are exported.
                            write_todestination(
                                destination,
                                subfolderpath,
                                Folderclass);
                            Write_trace("Entered backup mails for folder" + subfolderpath);
                            // Recursion depth follows folder nesting, and the path passed down
                            // already ends with this subfolder's name.
                            recursiveExporttaskITEM(ref service, fol, destination, subfolderpath, ref error);
                        }
                        catch (Exception e)
                        { Write_trace("Error in recursive subfolder task ::" + e.ToString()); }
                    }
            }
            catch (Exception e)
            {
                // Failures outside the per-item and per-subfolder handlers land here, such as
                // FindItems or FindFolders throwing. They end this folder's export, are traced but
                // not counted, and do not set error.
                Write_trace("Error " + e.ToString());
            }
        }
        /// <summary>
        /// Uses the same paging, batching and dispatch as recursiveExporttaskITEM for this folder's
        /// own items. Its subfolders, however, are handed to recursiveExporttaskITEM, not to this
        /// method.
        /// </summary>
        private static void recursiveExportNoteITEM(ref ExchangeService service, Folder folder, string destination, string parentfoler, ref string error)
        {
            try
            {
                // The trace text names recursiveExporttaskITEM, so log lines from this method read
                // like those of the task walk.
                Write_trace("Entered recursiveExporttaskITEM for folder " + parentfoler);
                // 100 items per page, with offset tracking the start of the current page as in
                // recursiveExporttaskITEM.
                ItemView view = new ItemView(100);
                int offset = 0;
                FindItemsResults<Item> findResults = null;
                do
                {
                    // Once the shared error count reaches nCount, paging stops here but subfolders
                    // are still visited.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExporttaskITEM");
                        break;
                    }
                    findResults = folder.FindItems(view);

                    // An empty folder goes straight to its subfolders.
                    if (findResults.TotalCount <= 0)
                    { break; }
                    PropertySet props = new PropertySet(ItemSchema.ItemClass, ItemSchema.MimeContent, ItemSchema.Subject, TaskSchema.StartDate, TaskSchema.Owner, TaskSchema.Mileage, ItemSchema.LastModifiedName, TaskSchema.DueDate, TaskSchema.TotalWork, TaskSchema.PercentComplete, TaskSchema.Owner, ItemSchema.LastModifiedName, TaskSchema.Mileage, ItemSchema.ReminderDueBy, ItemSchema.IsReminderSet, ItemSchema.Importance, ItemSchema.Id);

                    ServiceResponseCollection<GetItemResponse> itemResponses = null;
                    try
                    {
                        // If the batch call throws, itemResponses stays null and the page goes to
                        // Exportonbatchfailure.
                        itemResponses = service.BindToItems(findResults.Select(item => item.Id), props);
                    }
                    catch (Exception e)
                    {
                        Write_trace("batch item response failed" + e.ToString());
                    }
                    if (itemResponses == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        // The page is handed over by its start offset, with no bound items.
                        Exportonbatchfailure(ref service, ref folder, offset, destination, parentfoler, ref error);
                    }
                    else
                    {
                        if (itemResponses.OverallResult == ServiceResult.Success || itemResponses.OverallResult == ServiceResult.Warning)
                        {

                            // Entered only for Success or Warning results, with one response per
                            // item in the page.
                            foreach (GetItemResponse iRes in itemResponses)
                            {
                                try
                                {
                                    Item item = iRes.Item;
                                    string itemclass = item.ItemClass;
                                    // Same first-match substring dispatch as the task walk. There
                                    // is no ipm.activity branch here, so such items fall through
                                    // to the .eml export.
                                    if (itemclass.ToLower().Contains("ipm.note"))
                                    {
                                        Exportindividualnotes(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        Write_trace("Entered ipm.schedule.meeting RecursiveTask");
                                        try
                                        {
                                            // A meeting failure is counted in nErrorcount and its
                                            // message stored in error.
                                            Exportindividualmeeting(ref service, item, ref props, destination, parentfoler, itemclass, ref error);
                                        }
                                        catch (Exception e) { error = e.Message; nErrorcount++; Write_trace("unknown item"); }

                                    }

                                    else
                                    {
                                        try
                                        {

                                            Write_trace("unknown item class " + itemclass.ToLower());
                                            // Non-message items make this cast throw, which leads
                                            // to the base Item fallback below.
                                            EmailMessage message = (EmailMessage)item;
                                            if (message.Subject == null)
                                                writemailbytearray(message.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            else
                                                writemailbytearray(message.MimeContent.Content, message.Subject + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Only a failure of this fallback is counted. error
                                            // keeps the first failure's message either way.
                                            try
                                            {
                                                if (item.Subject == null)
                                                    writemailbytearray(item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                else
                                                    writemailbytearray(item.MimeContent.Content, item.Subject + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            }
                                            catch (Exception e) { nErrorcount++; Write_trace("Error exporting unknown item " + e.ToString()); }
                                            error = ex.Message;
                                        }
                                    }

                                }
                                catch (System.Exception e)
                                {
                                    // Printed, traced and counted toward nErrorcount.
                                    Console.WriteLine("Exception while getting a message: {0}", e.Message);
                                    Write_trace("Error in exporting an item " + e.ToString());
                                    nErrorcount++;
                                    error = e.Message;
                                }
                            }
                        }
                        // An Error result skips per-item export and hands the whole page to
                        // Exportonbatchfailure.
                        if (itemResponses.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folder, offset, destination, parentfoler, ref error);
                        }
                    }
                    // Moves past the items returned, whichever path the page took.
                    view.Offset += findResults.Items.Count;
                    offset = view.Offset;
                    Write_trace("offset movement " + offset);
                } while (findResults.MoreAvailable);
                // All direct subfolders are fetched in one call, each handled in its own try.
                foreach (Folder fol in folder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        // Adds the separator once. For Notes and Work, the path becomes
                        // Notes/Work.
                        if (!parentfoler.EndsWith("/"))
                            parentfoler = parentfoler + "/";
                        string subfolderpath = parentfoler + fol.DisplayName;
                        string Folderclass = "";
                        try
                        {
                            Folderclass = fol.FolderClass.ToString();
                        }
                        catch (Exception e)
                        { Write_trace("error in FolderClass " + e.ToString()); }
                        // An empty or one-character folder class falls back to IPF.Note.
                        if (Folderclass.Length <= 1)
                            Folderclass = "IPF.Note";
                        write_todestination(
                            destination,
                            subfolderpath,
                            Folderclass);
                        Write_trace("Entered backup mails for folder" + subfolderpath);
                        // Subfolders are exported by recursiveExporttaskITEM, so their items use
                        // that method's dispatch rather than this one.
                        recursiveExporttaskITEM(ref service, fol, destination, subfolderpath, ref error);
                    }
                    catch (Exception e)
                    { Write_trace("Error in recursive subfolder task ::" + e.ToString()); }
                }
            }
            catch (Exception e)
            {
                // Traced only. The folder's remaining work is abandoned, error is not set, and
                // nothing is counted.
                Write_trace("Error " + e.ToString());
            }
        }
        /// <summary>
        /// Like recursiveExporttaskITEM, but adds an ipm.activity branch that sends journal entries
        /// to Exportindividualjournal. Unlike recursiveExportNoteITEM, it walks its subfolders
        /// itself, so journal items in subfolders reach the same branch.
        /// </summary>
        private static void recursiveExportJournalITEM(ref ExchangeService service, Folder folder, string destination, string parentfoler, ref string error)
        {
            try
            {
                Write_trace("Entered recursiveExporttaskITEM for folder " + parentfoler);
                // 100 items per page, and offset holds the start of the page being processed.
                ItemView view = new ItemView(100);
                int offset = 0;
                FindItemsResults<Item> findResults = null;
                do
                {
                    // Reaching nCount stops paging, but the subfolder walk below still runs.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExporttaskITEM");
                        break;
                    }
                    findResults = folder.FindItems(view);

                    // An empty folder skips to its subfolders.
                    if (findResults.TotalCount <= 0)
                    { break; }
                    PropertySet props = new PropertySet(ItemSchema.ItemClass, ItemSchema.MimeContent, ItemSchema.Subject, TaskSchema.StartDate, TaskSchema.Owner, TaskSchema.Mileage, ItemSchema.LastModifiedName, TaskSchema.DueDate, TaskSchema.TotalWork, TaskSchema.PercentComplete, TaskSchema.Owner, ItemSchema.LastModifiedName, TaskSchema.Mileage, ItemSchema.ReminderDueBy, ItemSchema.IsReminderSet, ItemSchema.Importance, ItemSchema.Id);

                    ServiceResponseCollection<GetItemResponse> itemResponses = null;
                    try
                    {
                        // A throwing batch call leaves itemResponses null, which sends the page to
                        // the failure path.
                        itemResponses = service.BindToItems(findResults.Select(item => item.Id), props);
                    }
                    catch (Exception e)
                    {
                        Write_trace("batch item response failed" + e.ToString());
                    }
                    if (itemResponses == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        // Exportonbatchfailure gets the folder and the page's start offset.
                        Exportonbatchfailure(ref service, ref folder, offset, destination, parentfoler, ref error);
                    }
                    else
                    {
                        if (itemResponses.OverallResult == ServiceResult.Success || itemResponses.OverallResult == ServiceResult.Warning)
                        {

                            // Processed only for Success or Warning results.
                            foreach (GetItemResponse iRes in itemResponses)
                            {
                                try
                                {
                                    Item item = iRes.Item;
                                    string itemclass = item.ItemClass;
                                    // First match wins on lowercased substrings, so notes,
                                    // appointments, contacts and tasks are tested before journal
                                    // entries.
                                    if (itemclass.ToLower().Contains("ipm.note"))
                                    {
                                        Exportindividualnotes(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.activity"))
                                    {
                                        // Tested after ipm.task and before ipm.schedule.meeting.
                                        // Any class containing ipm.activity lands here.
                                        Exportindividualjournal(ref service, item, ref props, destination, parentfoler, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        Write_trace("Entered ipm.schedule.meeting RecursiveTask");
                                        try
                                        {
                                            // A meeting failure increments nErrorcount and sets
                                            // error.
                                            Exportindividualmeeting(ref service, item, ref props, destination, parentfoler, itemclass, ref error);
                                        }
                                        catch (Exception e) { error = e.Message; nErrorcount++; Write_trace("unknown item"); }

                                    }

                                    else
                                    {
                                        try
                                        {

                                            Write_trace("unknown item class " + itemclass.ToLower());
                                            // The cast throws for items that are not messages, and
                                            // the catch retries through the base Item.
                                            EmailMessage message = (EmailMessage)item;
                                            if (message.Subject == null)
                                                writemailbytearray(message.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            else
                                                writemailbytearray(message.MimeContent.Content, message.Subject + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Only a failure here increments nErrorcount. error
                                            // still gets the first failure's message.
                                            try
                                            {
                                                if (item.Subject == null)
                                                    writemailbytearray(item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                else
                                                    writemailbytearray(item.MimeContent.Content, item.Subject + itemclass.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            }
                                            catch (Exception e) { nErrorcount++; Write_trace("Error exporting unknown item " + e.ToString()); }
                                            error = ex.Message;
                                        }
                                    }

                                }
                                catch (System.Exception e)
                                {
                                    // Printed, traced and counted.
                                    Console.WriteLine("Exception while getting a message: {0}", e.Message);
                                    Write_trace("Error in recursiveExportJournalITEM " + e.ToString());
                                    nErrorcount++;
                                    error = e.Message;
                                }
                            }
                        }
                        // With an Error result, the entire page is passed to Exportonbatchfailure
                        // instead of being exported item by item.
                        if (itemResponses.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folder, offset, destination, parentfoler, ref error);
                        }
                    }
                    // Advances by the number of items returned on this page.
                    view.Offset += findResults.Items.Count;
                    offset = view.Offset;
                    Write_trace("offset movement " + offset);
                } while (findResults.MoreAvailable);
                // Every direct subfolder comes back in one call and is handled in its own try.
                foreach (Folder fol in folder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        if (!parentfoler.EndsWith("/"))
                            parentfoler = parentfoler + "/";
                        string subfolderpath = parentfoler + fol.DisplayName;
                        string Folderclass = "";
                        try
                        {
                            Folderclass = fol.FolderClass.ToString();
                        }
                        catch (Exception e)
                        { Write_trace("error in FolderClass " + e.ToString()); }
                        // Defaults the folder class to IPF.Note when it is empty or one character
                        // long.
                        if (Folderclass.Length <= 1)
                            Folderclass = "IPF.Note";
                        write_todestination(
                            destination,
                            subfolderpath,
                            Folderclass);
                        Write_trace("Entered backup mails for folder" + subfolderpath);
                        // Recurses through this method, so ipm.activity items in subfolders
                        // are routed to Exportindividualjournal too.
                        recursiveExportJournalITEM(ref service, fol, destination, subfolderpath, ref error);
                    }
                    catch (Exception e)
                    { Write_trace("Error in recursive subfolder task ::" + e.ToString()); }
                }
            }
            catch (Exception e)
            {
                // Traced only. Nothing is counted and error is left unchanged.
                Write_trace("Error " + e.ToString());
            }
        }
    }
}
