/*
 * Pages through an Exchange folder 100 items at a time and binds each page in one batch call for
 * MIME content, id, subject and class. Each item is then routed by substring tests on its
 * lowercase item class to a per-type export routine. When the batch call throws or reports an
 * overall error, the same page is fetched again and each item is exported through its own call.
 * Tasks also get a hand-built XML summary that travels with their MIME bytes, and classes without
 * a routine get an extension derived from the class. Subfolders follow the folder's own items, and
 * every loop shares the static counters nErrorcount and nCount, stopping once the first reaches
 * the second. Separate helpers clear attributes and delete a directory tree, retrying up to seven
 * times one second apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Ionic.Zip;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;
using System.Security;
using System.IO;
using System.Management.Automation;


namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Builds an XML summary of the task and exports it together with the task's MIME bytes.
        /// The task is bound twice: first with first-class properties to read the fields below,
        /// then with MimeContent alone. props is reassigned through ref, so after the call the
        /// caller's variable holds the MimeContent-only set. Any failure outside the per-field try
        /// blocks, including either bind, stores ex.Message in error, increments nErrorcount and
        /// errornumber, and returns with nothing handed on.
        /// </summary>
        public static void Exportindividualtask(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            // The incoming property set is replaced, so the caller's choice has no effect here;
            // first-class properties cover the fields read below but not MimeContent, which is why
            // a second bind follows.
            props = new PropertySet(BasePropertySet.FirstClassProperties);
            try
            {
                Task task = Task.Bind(service, item.Id, props);

                string my_data_xml = "";

                // Each field follows one pattern: the opening tag is appended before the property
                // is read, and the catch appends only the closing tag. A property that is not
                // loaded or throws still yields an empty element, and the remaining fields are
                // still written.
                my_data_xml = "<root><startdate>";
                try
                {
                    // An absent start date leaves the startdate element empty. A present one is
                    // written with DateTime.ToString, so its format follows the current culture.
                    if (task.StartDate.HasValue)
                    {
                        DateTime タスク開始日付 = Convert.ToDateTime(task.StartDate);
                        my_data_xml = my_data_xml + タスク開始日付.ToString();
                    }
                    my_data_xml = my_data_xml + "</startdate>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</startdate>";
                }
                try
                {
                    // Unlike startdate, the duedate element is left out entirely when the task has
                    // no due date.
                    if (task.DueDate.HasValue)
                    {
                        my_data_xml = my_data_xml + "<duedate>";
                        DateTime タスク終了日付 = Convert.ToDateTime(task.DueDate);
                        my_data_xml = my_data_xml + タスク終了日付.ToString() + "</duedate>";
                    }
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</duedate>";
                }
                string タスク件名 = task.Subject;
                my_data_xml = my_data_xml + "<subject>" + System.Security.SecurityElement.Escape(タスク件名) + "</subject>";
                try
                {
                    my_data_xml = my_data_xml + "<txtbody>";
                    // The body text passes through Base64Encode before insertion, while the other
                    // text values are appended with XML escaping.
                    string task_body = Base64Encode(task.Body.ToString());
                    my_data_xml = my_data_xml + task_body + "</txtbody>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</txtbody>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<totalwork>";
                    string task_totalwork = task.TotalWork.ToString();
                    my_data_xml = my_data_xml + task_totalwork + "</totalwork>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</totalwork>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<Listcomp>";
                    string tasklist = "";
                    // Companies are joined with a semicolon before each entry, so companies A and
                    // B become ";A;B"; an empty list leaves the element empty.
                    StringList companies = task.Companies;
                    if (companies.Count > 0)
                    {
                        for (int j = 0; j < companies.Count; j++)
                        {
                            tasklist = tasklist + ";" + companies[j];
                        }
                    }
                    my_data_xml = my_data_xml + System.Security.SecurityElement.Escape(tasklist) + "</Listcomp>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</Listcomp>";
                }

                try
                {
                    my_data_xml = my_data_xml + "<CompleteDate>";
                    string task_complete_date = task.CompleteDate.ToString();
                    my_data_xml = my_data_xml + task_complete_date + "</CompleteDate>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</CompleteDate>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<percentcomplete>";
                    string task_percent_complete = task.PercentComplete.ToString();
                    my_data_xml = my_data_xml + task_percent_complete + "</percentcomplete>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</percentcomplete>";

                }
                try
                {
                    my_data_xml = my_data_xml + "<owner>";
                    string task_owner = task.Owner;
                    my_data_xml = my_data_xml + System.Security.SecurityElement.Escape(task_owner) + "</owner>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</owner>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<teamtask>";
                    string task_teamtask = task.IsTeamTask.ToString();
                    my_data_xml = my_data_xml + task_teamtask + "</teamtask>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</teamtask>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<LastModifiedName>";
                    string task_lastmodname = task.LastModifiedName;
                    my_data_xml = my_data_xml + task_lastmodname + "</LastModifiedName>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</LastModifiedName>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<Billing>";
                    string task_billing = task.BillingInformation;
                    my_data_xml = my_data_xml + task_billing + "</Billing>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</Billing>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<Status>";
                    string task_status = task.Status.ToString();
                    my_data_xml = my_data_xml + task_status + "</Status>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</Status>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<Mileage>";
                    string task_mileage = task.Mileage;
                    my_data_xml = my_data_xml + System.Security.SecurityElement.Escape(task_mileage) + "</Mileage>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</Mileage>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<ReminderDueBy>";
                    string task_reminderdate = task.ReminderDueBy.ToString();
                    my_data_xml = my_data_xml + task_reminderdate + "</ReminderDueBy>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</ReminderDueBy>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<ReminderDueBy_minutes>";
                    string task_reminderdate_minutes = task.ReminderMinutesBeforeStart.ToString();
                    my_data_xml = my_data_xml + task_reminderdate_minutes + "</ReminderDueBy_minutes>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</ReminderDueBy_minutes>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<IsReminderSet>";
                    string task_IsReminderSet = task.IsReminderSet.ToString();
                    my_data_xml = my_data_xml + task_IsReminderSet + "</IsReminderSet>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</IsReminderSet>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<actualwork>";

                    string task_actualwork = task.ActualWork.ToString();
                    my_data_xml = my_data_xml + task_actualwork + "</actualwork>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</actualwork>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<DisplayCc>";

                    string task_displaycc = task.DisplayCc;
                    my_data_xml = my_data_xml + System.Security.SecurityElement.Escape(task_displaycc) + "</DisplayCc>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</DisplayCc>";
                }

                try
                {
                    my_data_xml = my_data_xml + "<DisplayTo>";
                    string task_displayto = task.DisplayTo;
                    my_data_xml = my_data_xml + System.Security.SecurityElement.Escape(task_displayto) + "</DisplayTo>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</DisplayTo>";
                }
                // The recurrence start, end and occurrence count and the sensitivity element are
                // written only for recurring tasks; a non-recurring task has none of them.
                Recurrence task_recurrence = task.Recurrence;
                if (task_recurrence != null)
                {
                    try
                    {
                        my_data_xml = my_data_xml + "<recurrence.StartDate>";
                        string recurrence_sdate = task_recurrence.StartDate.ToString();
                        my_data_xml = my_data_xml + recurrence_sdate + "</recurrence.StartDate>";
                    }
                    catch (Exception)
                    {
                        my_data_xml = my_data_xml + "</recurrence.StartDate>";
                    }
                    try
                    {
                        my_data_xml = my_data_xml + "<recurrence.EndDate>";
                        string recurrence_enddate = task_recurrence.EndDate.ToString();
                        my_data_xml = my_data_xml + recurrence_enddate + "</recurrence.EndDate>";
                    }
                    catch (Exception)
                    {
                        my_data_xml = my_data_xml + "</recurrence.EndDate>";
                    }
                    try
                    {
                        my_data_xml = my_data_xml + "<recurrence.NumberOfOccurrences>";
                        string recurrence_numberofoccured = task_recurrence.NumberOfOccurrences.ToString();
                        my_data_xml = my_data_xml + recurrence_numberofoccured + "</recurrence.NumberOfOccurrences>";
                    }
                    catch (Exception)
                    {
                        my_data_xml = my_data_xml + "</recurrence.NumberOfOccurrences>";
                    }

                    try
                    {
                        my_data_xml = my_data_xml + "<sensisitivity>";
                        Microsoft.Exchange.WebServices.Data.Sensitivity sensitivity = task.Sensitivity;
                        my_data_xml = my_data_xml + sensitivity.ToString() + "</sensisitivity>";
                    }
                    catch (Exception)
                    {
                        my_data_xml = my_data_xml + "</sensisitivity>";
                    }
                }
                try
                {
                    my_data_xml = my_data_xml + "<LastModifiedtime>";
                    string task_lastmodifiedtime = task.LastModifiedTime.ToString();
                    my_data_xml = my_data_xml + task_lastmodifiedtime + "</LastModifiedtime>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</LastModifiedtime>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<LastModifiedName>";
                    string task_lastmodifiedname = task.LastModifiedName.ToString();
                    my_data_xml = my_data_xml + System.Security.SecurityElement.Escape(task_lastmodifiedname) + "</LastModifiedName>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</LastModifiedName>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<totalwork>";
                    string task_totalwork = task.TotalWork.ToString();
                    my_data_xml = my_data_xml + task_totalwork + "</totalwork>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</totalwork>";
                }
                try
                {
                    my_data_xml = my_data_xml + "<importance>";
                    string task_imp = task.Importance.ToString();
                    my_data_xml = my_data_xml + task_imp + "</importance>";
                }
                catch (Exception)
                {
                    my_data_xml = my_data_xml + "</importance>";
                }
                my_data_xml = my_data_xml + "</root>";
                // The XML string is finished before this bind. If fetching MimeContent fails, the
                // whole task drops into the outer catch and nothing reaches writemailbytearray.
                props = new PropertySet(ItemSchema.MimeContent);
                Task mime = Microsoft.Exchange.WebServices.Data.Task.Bind(service, item.Id, props);

                // The subject is taken from the item passed in rather than from the bound task,
                // and a null subject is replaced by No Subject. The item's UniqueId, the .task
                // extension and the XML go along with the MIME bytes.
                if (item.Subject == null)
                {
                    writemailbytearray(mime.MimeContent.Content, "No Subject", ".task", destination, displayname, my_data_xml, item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(mime.MimeContent.Content, item.Subject, ".task", destination, displayname, my_data_xml, item.Id.UniqueId);
                }
            }
            catch (System.Exception ex)
            {
                // Counting the failure in nErrorcount feeds the limit check that the export loops
                // make against nCount before each page or item.
                error = ex.Message;
                nErrorcount++;
                errornumber++;
                Write_trace("Error in task bind " + ex.ToString());
            }
        }
        /// <summary>
        /// Casts the item to Contact and hands its MimeContent to writemailbytearray with the .vcf
        /// extension and an empty XML string. The cast throws for any item that is not a Contact,
        /// and reading MimeContent throws if the item was loaded without it. Either way the failure
        /// is only traced; neither error nor the shared counters are touched.
        /// </summary>
        public static void Exportindividualcontact1(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname)
        {
            try
            {
                Contact contact = (Contact)item;
                if (item.Subject == null)
                {
                    writemailbytearray(contact.MimeContent.Content, "No Subject", ".vcf", destination, displayname, "", item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(contact.MimeContent.Content, item.Subject, ".vcf", destination, displayname, "", item.Id.UniqueId);
                }
            }
            catch (System.Exception ex)
            {
                Write_trace("Error " + ex.ToString());
            }
        }
        /// <summary>
        /// Fallback for a page whose batch bind failed. It refetches up to 100 items from the same
        /// offset with a plain FindItems and exports each one through its own call, so one bad item
        /// does not sink the rest of the page. Items from FindItems carry only summary properties,
        /// which is why the contact and default branches bind the item again before reading MIME
        /// content.
        /// </summary>
        public static void Exportonbatchfailure(ref ExchangeService service, ref Folder folder, int offset, string destination_folder, string folderpath, ref string error)
        {
            try
            {
                Write_trace("Enter of Exportonbatchfailure:: ");
                Write_trace("offset value from start " + offset);
                // ItemView(100, offset) matches the page size used by ExportMAIL, so offset is the
                // index of the first item of the failed page. For example, a failure on the third
                // page refetches items 200 to 299.
                ItemView view = new ItemView(100, offset);
                FindItemsResults<Item> findResults = folder.FindItems(view);

                PropertySet props = null;
                foreach (Item item in findResults)
                {
                    // This is checked before every item: once the shared nErrorcount reaches
                    // nCount, the rest of the page is skipped.
                    if (nErrorcount >= nCount)
                    {
                        break;
                    }
                    try
                    {
                        string itemclass = item.ItemClass;

                        //if item type is sticky note
                        if (itemclass.ToLower().Contains("ipm.stickynote"))
                        {
                            try
                            {
                                // Sticky notes go to Exportindividualnotes with a property set
                                // that includes MimeContent and Id. A failure is counted in
                                // nErrorcount and recorded in error.
                                props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass, ItemSchema.Id);
                                Exportindividualnotes(ref service, item, ref props, destination_folder, folderpath, ref error);
                            }
                            catch (System.Exception ex)
                            {
                                error = ex.Message;
                                nErrorcount++;
                                Write_trace("Single item failure " + ex.ToString());
                            }
                        }
                        else if (itemclass.ToLower().Contains("ipm.appointment"))
                        {
                            //if item type is appointment
                            Exportindividualappointment(ref service, item, ref props, destination_folder, folderpath, ref error);

                        }
                        else if (itemclass.ToLower().Contains("ipm.contact"))
                        {
                            //if item type is contact
                            props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);

                            // If this bind throws, the per-item catch below traces and counts it.
                            // Exportindividualcontact is therefore reached only for contacts that
                            // bind with these properties.
                            Contact.Bind(service, item.Id, props);
                            Exportindividualcontact(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (itemclass.ToLower().Contains("ipm.task"))
                        {
                            //if item type is task
                            Exportindividualtask(ref service, item, ref props, destination_folder, folderpath, ref error);

                        }
                        else
                        {
                            try
                            {
                                // Any other class is bound as an EmailMessage with MIME content,
                                // subject and class and is passed on with the .eml extension. A
                                // null subject becomes No Subject, and a failure is counted in
                                // nErrorcount.
                                props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                                EmailMessage message = EmailMessage.Bind(service, item.Id, props);
                                if (message.Subject == null)
                                {
                                    writemailbytearray(message.MimeContent.Content, "No Subject", ".eml", destination_folder, folderpath, "", item.Id.UniqueId);
                                }
                                else
                                {
                                    writemailbytearray(message.MimeContent.Content, message.Subject, ".eml", destination_folder, folderpath, "", item.Id.UniqueId);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                error = ex.Message;
                                nErrorcount++;
                                Write_trace("unknown item error in exportbatchfailure" + ex.ToString());
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        error = ex.Message;
                        nErrorcount++;
                        Write_trace("Error in exportbatchfailure item " + ex.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                nErrorcount++;
                Write_trace("Error in exportbatchfailure " + ex.ToString());
            }

        }

        /// <summary>
        /// Exports one page of up to 100 items starting at offset, one item per call. Routing is
        /// wider than in the batch-failure path: sticky notes, appointments, contacts, tasks, mail
        /// through ExportindividualMail, meeting items, task requests, and everything else through
        /// extramail. The nErrorcount limit is checked before each item, and any exception reaching
        /// the per-item catch is traced and counted. Its trace lines use the same text as
        /// Exportonbatchfailure, so the log does not tell the two apart.
        /// </summary>
        public static void Exportonsingleitem(ref ExchangeService service, ref Folder folder, int offset, string destination_folder, string folderpath, ref string error)
        {
            try
            {
                Write_trace("Enter of Exportonbatchfailure:: ");
                Write_trace("offset value from start " + offset);
                ItemView view = new ItemView(100, offset);
                FindItemsResults<Item> findResults = folder.FindItems(view);

                PropertySet props = null;
                foreach (Item item in findResults)
                {
                    if (nErrorcount >= nCount)
                    {
                        break;
                    }
                    try
                    {
                        string itemclass = item.ItemClass;
                        // Sticky notes are tested first and leave the chain through continue. Any
                        // exception from their export is dropped without counting.
                        if (itemclass.ToLower().Contains("ipm.stickynote"))
                        {
                            try
                            {
                                props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass, ItemSchema.Id);
                                Exportindividualnotes(ref service, item, ref props, destination_folder, folderpath, ref error);
                            }
                            catch (System.Exception)
                            {
                            }
                            continue;
                        }
                        // Substring tests run in this order and the first match wins. Classes
                        // containing none of the patterns fall through to extramail.
                        if (itemclass.ToLower().Contains("ipm.appointment"))
                        {
                            //if item type is appointment
                            Exportindividualappointment(ref service, item, ref props, destination_folder, folderpath, ref error);

                        }
                        else if (itemclass.ToLower().Contains("ipm.contact"))
                        {
                            //if item type is contact
                            props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);

                            Exportindividualcontact(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (itemclass.ToLower().Contains("ipm.task") && !itemclass.ToLower().Contains("ipm.taskrequest"))
                        {
                            //if item type is task
                            Exportindividualtask(ref service, item, ref props, destination_folder, folderpath, ref error);

                        }
                        else if (itemclass.ToLower().Contains("ipm.note"))
                        {
                            // Only classes containing ipm.note that matched none of the earlier
                            // tests reach ExportindividualMail, with a property set that includes
                            // MimeContent and Id.
                            props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass, ItemSchema.Id);
                            ExportindividualMail(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                        {
                            Write_trace("Entered ipm.schedule.meeting in Appointment");
                            Exportindividualmeeting(ref service, item, ref props, destination_folder, folderpath, itemclass, ref error);
                        }
                        else if (itemclass.ToLower().Contains("ipm.taskrequest"))
                        {
                            Write_trace("Entered ipm.taskrequest in Appointment");
                            Exportindividualtaskrequest(ref service, item, ref props, destination_folder, folderpath, itemclass, ref error);
                        }
                        else
                        {
                            extramail(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        error = ex.Message;
                        nErrorcount++;
                        Write_trace("Error in exportsingleitem item " + ex.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                nErrorcount++;
                Write_trace("Error in exportsingleitem " + ex.ToString());
            }
        }
        public static void enumerate_getresponse(ref ExchangeService service, ServiceResponseCollection<GetItemResponse> response)
        {
        }
        /// <summary>
        /// Exports an item whose class has no dedicated routine. The class is lowercased and
        /// matched exactly to pick a file extension. Any class not listed takes the default, which
        /// keeps the original casing: IPM.Sharing becomes .IPM.Sharing.eml, and IPM.Post.Rss
        /// becomes .IPM.Post.Rss.eml rather than .eml.post.
        /// </summary>
        public static void extramail(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            try
            {
                string itemclass = item.ItemClass;
                string extension_type = "";
                // The switch compares the lowercase class against each literal in full.
                // ipm.note.secure.sign is the only note variant with its own extension.
                switch (itemclass.ToLower())
                {
                    case "ipm.abchperson":
                        extension_type = ".eml.abchperson";
                        break;
                    case "ipm.distlist":
                        extension_type = ".eml.distlist";
                        break;
                    case "ipm.file":
                        extension_type = ".eml.file";
                        break;
                    case "ipm.document":
                        extension_type = ".eml.document";
                        break;
                    case "ipm.post":
                        extension_type = ".eml.post";
                        break;
                    case "ipm.file.document":
                        extension_type = ".eml.fdocument";
                        break;
                    case "ipm.report":
                        extension_type = ".eml.report";
                        break;
                    case "ipm.recall.report":
                        extension_type = ".eml.rreport";
                        break;
                    case "ipm.remote":
                        extension_type = ".eml.remote";
                        break;
                    case "ipm.resend":
                        extension_type = ".eml.resend";
                        break;
                    case "ipm.note.secure.sign":
                        extension_type = ".eml.sign";
                        break;
                    default:
                        extension_type = "." + item.ItemClass + ".eml";
                        break;
                }
                try
                {
                    Write_trace("extra mail item class " + item.ItemClass.ToLower());
                    // The item is first treated as an EmailMessage. If the cast fails because the
                    // item is another type, the catch repeats the same export from the base Item,
                    // which still needs MimeContent to be loaded on it.
                    EmailMessage message = (EmailMessage)item;
                    if (message.Subject == null)
                    {
                        writemailbytearray(message.MimeContent.Content, "No Subject", extension_type, destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(message.MimeContent.Content, message.Subject, extension_type, destination, displayname, "", item.Id.UniqueId);
                    }
                }
                catch (System.Exception ex)
                {
                    if (item.Subject == null)
                    {
                        writemailbytearray(item.MimeContent.Content, "No Subject", extension_type, destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(item.MimeContent.Content, item.Subject, extension_type, destination, displayname, "", item.Id.UniqueId);
                    }
                    // In the fallback path the message is recorded in error, but nErrorcount is
                    // not incremented, so these items never count toward the nCount limit. If the
                    // fallback write throws as well, the outer catch swallows it.
                    error = ex.Message;
                    Write_trace("unknown item other than EMAIL Message ExportMail" + ex.ToString());
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Exports every item in a folder, then its subfolders. Items are fetched in pages of 100,
        /// and each page is bound in a single BindToItems call for MimeContent, Id, Subject and
        /// ItemClass. A page whose batch call throws or returns an overall Error is handed to
        /// Exportonbatchfailure at the same offset. The paging ends when the server reports no more
        /// items, when the folder is empty, or when nErrorcount reaches nCount.
        /// </summary>
        public static void ExportMAIL(ref ExchangeService service, ref Folder folder, string destination_folder, ref string error)
        {
            try
            {
                Console.WriteLine(
                    "\nName: " + folder.DisplayName +
                    "\n  Id: " + folder.Id);

                // The view starts at offset 0, and its Offset is advanced at the bottom of each
                // pass. offset mirrors it, so the fallback always receives the start of the page
                // being processed.
                ItemView itemView = new ItemView(100);
                // Request a collection of items via FindItems.
                FindItemsResults<Item> findResults = null;
                int offset = 0;
                do
                {
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExportMAIL");
                        break;
                    }
                    findResults = folder.FindItems(itemView);
                    PropertySet propertySet = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject, ItemSchema.ItemClass);
                    ServiceResponseCollection<GetItemResponse> responses = null;
                    // An empty folder leaves the paging loop at once, but its subfolders are still
                    // processed below.
                    if (findResults.TotalCount <= 0)
                    {
                        break;
                    }
                    try
                    {
                        // One round trip binds the whole page. If it throws, responses stays null and
                        // the page goes to the one-by-one fallback.
                        responses = service.BindToItems(findResults.Select(item => item.Id), propertySet);
                    }
                    catch (System.Exception ex)
                    {
                        Write_trace("failure of batch update:: " + ex.ToString());
                    }
                    if (responses == null)
                    {
                        Exportonbatchfailure(ref service, ref folder, offset, destination_folder, folder.DisplayName, ref error);
                        Write_trace("offset movement " + itemView.Offset);
                    }
                    else
                    {
                        // Success and Warning both walk the responses. Under Warning, any response
                        // that throws while being read is caught per item and only written to the
                        // console, without counting.
                        if (responses.OverallResult == ServiceResult.Success || responses.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse propResponse in responses)
                            {
                                try
                                {
                                    Item Individualitem = propResponse.Item;
                                    string itemclass = Individualitem.ItemClass;
                                    // Sticky notes are tested first and skip the rest of the chain
                                    // through continue. A failure here is counted in nErrorcount.
                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        try
                                        {
                                            Exportindividualnotes(ref service, Individualitem, ref propertySet, destination_folder, folder.DisplayName, ref error);
                                        }
                                        catch (System.Exception ex)
                                        {
                                            nErrorcount++;
                                            error = ex.Message;
                                        }
                                        continue;
                                    }
                                    // These are substring tests checked in order, so a class such
                                    // as IPM.TaskRequest also satisfies the ipm.task test and is
                                    // exported by Exportindividualtask.
                                    if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        //if item type is appointment
                                        Exportindividualappointment(ref service, Individualitem, ref propertySet, destination_folder, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        //if item type is contact
                                        Exportindividualcontact(ref service, Individualitem, ref propertySet, destination_folder, folder.DisplayName, ref error);


                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        //if item type is task
                                        Exportindividualtask(ref service, Individualitem, ref propertySet, destination_folder, folder.DisplayName, ref error);

                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        Write_trace("Entered ipm.schedule.meeting in Mail");
                                        Exportindividualmeeting(ref service, Individualitem, ref propertySet, destination_folder, folder.DisplayName, itemclass, ref error);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Write_trace("unknown item class " + itemclass.ToLower());
                                            // Mail and any other class land here. The class is
                                            // appended to the subject with no separator, so
                                            // subject Hello with class IPM.Note is passed as
                                            // Helloipm.note; the fallback in the catch inserts a
                                            // space and gives Hello ipm.note.
                                            EmailMessage message = (EmailMessage)Individualitem;
                                            if (message.Subject == null)
                                            {
                                                writemailbytearray(message.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination_folder, folder.DisplayName, "", Individualitem.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(message.MimeContent.Content, message.Subject + itemclass.ToLower(), ".eml", destination_folder, folder.DisplayName, "", Individualitem.Id.UniqueId);
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            // The catch runs when the item is not an EmailMessage.
                                            // It writes from the base Item's MimeContent, loaded
                                            // by the batch bind, and records the message in error
                                            // without touching nErrorcount.
                                            if (Individualitem.Subject == null)
                                            {
                                                writemailbytearray(Individualitem.MimeContent.Content, "No Subject " + itemclass.ToLower(), ".eml", destination_folder, folder.DisplayName, "", Individualitem.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(Individualitem.MimeContent.Content, Individualitem.Subject + " " + itemclass.ToLower(), ".eml", destination_folder, folder.DisplayName, "", Individualitem.Id.UniqueId);
                                            }
                                            error = ex.Message;
                                            Write_trace("unknown item in ExportMail" + ex.ToString());
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    Write_trace("Error in exporting an item " + ex.ToString());
                                    nErrorcount++;
                                    error = ex.Message;
                                }
                            }
                        }
                        // An overall Error skips the walk above and sends the whole page to the
                        // fallback, which refetches it from offset.
                        if (responses.OverallResult == ServiceResult.Error)
                        {
                            Write_trace("service failure ServiceResult.Error ");
                            Write_trace("offset movement " + offset);
                            Exportonbatchfailure(ref service, ref folder, offset, destination_folder, folder.DisplayName, ref error);
                        }
                    }
                    // Offset moves by the number of items actually returned. For example, 250
                    // items give passes at 0, 100 and 200; the third returns 50, MoreAvailable is
                    // false, and the loop ends with offset 250.
                    itemView.Offset = itemView.Offset + findResults.Items.Count;
                    offset = itemView.Offset;
                    Write_trace("offset movement " + offset);
                }
                while (findResults.MoreAvailable);
                // Subfolders are handled after the folder's own items, even when the error limit
                // ended the paging early. FolderView(Int32.MaxValue) asks for all direct children
                // in one call, and deeper levels are reached through recursiveExportMAIL.
                foreach (Folder subs in folder.FindFolders(new FolderView(Int32.MaxValue)).Folders)
                {
                    try
                    {
                        string folderclass_subs = "";
                        try
                        {
                            // A null FolderClass makes ToString throw. The catch leaves
                            // folderclass_subs empty, and the length check below then sets
                            // IPF.Note.
                            folderclass_subs = subs.FolderClass.ToString();
                        }
                        catch (System.Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        if (folderclass_subs.Length <= 1)
                        {
                            folderclass_subs = "IPF.Note";
                        }
                        // The path joins only the parent's display name and the subfolder's, for
                        // example Inbox/Projects. write_todestination is called with it before the
                        // recursive export starts.
                        string folderpath_sub = folder.DisplayName + "/" + subs.DisplayName;
                        Write_trace("Entered backup mails for folder" + folderpath_sub);
                        write_todestination(destination_folder, folderpath_sub, folderclass_subs);
                        recursiveExportMAIL(ref service, subs, destination_folder, folderpath_sub, ref error);
                    }
                    catch (System.Exception ex)
                    {
                        Write_trace("error in subfolders ExportMail " + ex.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                Write_trace("Error " + ex.ToString());
            }
        }
        /// <summary>
        /// Deletes a directory tree as far as it can and swallows every failure, so callers must
        /// check afterwards whether the path still exists. A stack walks the tree depth-first
        /// without recursion. Each directory's ReadOnly, Hidden and Archive attributes are cleared
        /// before its children are pushed, and each file's before it is deleted, because a
        /// read-only entry makes Delete throw.
        /// </summary>
        public static void ForceDeleteDirectory(string path)
        {
            try
            {
            var directory = new DirectoryInfo(path);

            var stack = new Stack<DirectoryInfo>();
            stack.Push(directory);

            while (stack.Count > 0)
            {
                var dir = stack.Pop();

                dir.Attributes = dir.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                foreach (var subDir in dir.GetDirectories())
                    stack.Push(subDir);

                // A file that still cannot be deleted is skipped. The final recursive Delete may
                // then fail too and be swallowed, leaving the tree partly removed.
                foreach (var file in dir.GetFiles())
                {
                    file.Attributes = file.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                    try{
                    file.Delete();

                    }
                    catch{
                }
                }
            }
            try
            {
                directory.Delete(true);
            }
            catch
            {
            }
            }
            catch{

            }
        }
        /// <summary>
        /// Deletes a backup folder by calling ForceDeleteDirectory until the folder no longer
        /// exists, with at most seven attempts. Paths of three characters or fewer, such as C:\ or
        /// D:, return without deleting anything, as does a path that does not exist. A null path
        /// throws on Length, and the outer catch returns silently.
        /// </summary>
        public static void DeleteBackupsetfolder(string Folderpath)
        {
            try
            {
                if (Folderpath.Length <= 3)
                {
                    return;
                }
                if (!Directory.Exists(Folderpath))
                {
                    return;
                }
                // retry counts failed attempts. At values 0 to 6 the loop sleeps one second,
                // deletes and tests; at 7 it stops, so a folder that will not go costs about seven
                // seconds plus deletion time. An exception inside an attempt also counts as a
                // failed attempt.
                int retry = 0;
                while (true)
                {
                    try
                    {
                        if (retry >= 7)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        ForceDeleteDirectory(Folderpath);
                        if (Directory.Exists(Folderpath))
                        {
                            retry++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch
                    {
                        retry++;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
