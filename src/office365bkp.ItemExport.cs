/*
 * Exports single Exchange items through EWS: contacts, appointments, mail, meeting messages,
 * task-request messages, journal entries and notes. Each exporter binds the item with a property
 * set that includes its MIME content. It passes the bytes, the subject or a placeholder, a
 * type-specific suffix, the destination, the display name, an extra metadata string and the item's
 * unique id to writemailbytearray. Contacts and notes build that metadata as a small XML string
 * from extended properties, and appointments build it from attendee and attachment lines.
 * Appointment file attachments go into the zip archive at destination_temp through
 * addcalendarattachment. Most failures are caught where they occur, traced through Write_trace and
 * usually counted in nErrorcount and errornumber.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;

using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using Microsoft.Exchange.WebServices.Data;
using System.Xml;
using Ionic.Zip;



    namespace office365lib
    {
        public partial class office365bkp
        {
            /// <summary>
            /// Binds the contact twice. The first bind uses the caller's props and supplies the
            /// MIME bytes. The second adds the extended properties that become the XML metadata
            /// written next to the .vcf content.
            /// </summary>
            public  static void Exportindividualcontact(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, ref string error)
            {

                try
                {
                    string strExtendedBody = "";
                    // The MIME content written at the end is read from this contact, so the
                    // caller's props must request ItemSchema.MimeContent, or reading it throws
                    // into the inner catch.
                    Contact contact = Contact.Bind(service, item.Id, props);

                    try
                    {
                        string school = "";
                        string location = "";
                        string hobby = "";
                        string yomigivenname = "";
                        string yomisurname = "";
                        // This definition uses a bare property tag, while the two below are named
                        // properties within a default property set. Their ids are used as given.
                        ExtendedPropertyDefinition edtPhobby = new ExtendedPropertyDefinition(0x3A43, MapiPropertyType.String);

                        ExtendedPropertyDefinition edtPschool = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x80E9, MapiPropertyType.String);
                        ExtendedPropertyDefinition edtPlocation = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Appointment, 0x8208, MapiPropertyType.String);
                        // One bind with FirstClassProperties plus the three definitions loads
                        // CompleteName and the extended values together.
                        PropertySet extendedprops = new PropertySet(BasePropertySet.FirstClassProperties);


                            extendedprops.Add(edtPhobby);
                            extendedprops.Add(edtPschool);
                            extendedprops.Add(edtPlocation);

                        

                        Contact detailedcontact = Contact.Bind(service, item.Id, extendedprops);
                        // Every element is opened and then closed whether or not a value exists,
                        // so the string keeps a fixed shape. With only a hobby of "Chess" it ends
                        // up as
                        // <root><yomigivenname></yomigivenname><yomisurname></yomisurname><hobby>Chess</hobby><school></school><location></location></root>.
                        strExtendedBody = "<root><yomigivenname>";
                        // Reading CompleteName can throw. The catch still closes the element, so
                        // the tags stay balanced.
                        try
                        {
                            yomigivenname = detailedcontact.CompleteName.YomiGivenName;
                            // Escape turns characters such as & and < into entities, so "A&B"
                            // becomes "A&amp;B". A null name gives null, which string
                            // concatenation treats as empty.
                            strExtendedBody += System.Security.SecurityElement.Escape(yomigivenname) + "</yomigivenname>";
                        }
                        catch (Exception ex)
                        {
                            strExtendedBody += "</yomigivenname>";
                        }


                        try
                        {
                            strExtendedBody += "<yomisurname>";
                            // Same pattern as the given name. The opening tag is appended before
                            // the try, so the catch only needs to append the closing tag.
                            yomisurname = detailedcontact.CompleteName.YomiSurname;
                            strExtendedBody += System.Security.SecurityElement.Escape(yomisurname) + "</yomisurname>";
                        }
                        catch (Exception ex)
                        {
                            strExtendedBody += "</yomisurname>";
                        }
                        object objhobby = null;
                        strExtendedBody += "<hobby>";
                        // TryGetProperty returns false when the server did not return the
                        // property, and the element is then left empty.
                        if (detailedcontact.TryGetProperty(edtPhobby, out objhobby))
                        {
                            hobby = objhobby.ToString();
                            strExtendedBody += System.Security.SecurityElement.Escape(hobby) + "</hobby>";
                        }
                        else
                        {
                            strExtendedBody += "</hobby>";
                        }
                        object objschool = null;
                        strExtendedBody += "<school>";
                        if (detailedcontact.TryGetProperty(edtPschool, out objschool))
                        {
                            school = objschool.ToString();
                            strExtendedBody += System.Security.SecurityElement.Escape(school) + "</school>";
                        }
                        else
                        {
                            strExtendedBody += "</school>";
                        }
                        object objlocation = null;
                        strExtendedBody += "<location>";
                        if (detailedcontact.TryGetProperty(edtPlocation, out objlocation))
                        {
                            location = objlocation.ToString();
                            strExtendedBody += System.Security.SecurityElement.Escape(location) + "</location>";
                        }
                        else
                        {
                            strExtendedBody += "</location>";
                        }


                        strExtendedBody += "</root>";

                        // A null subject is replaced by a placeholder before it is passed on to
                        // writemailbytearray.
                        if (item.Subject == null)
                        {
                            writemailbytearray(contact.MimeContent.Content, "No subject", ".vcf", destination, displayname, strExtendedBody, item.Id.UniqueId);
                        }
                        else
                        {
                            writemailbytearray(contact.MimeContent.Content, item.Subject, ".vcf", destination, displayname, strExtendedBody, item.Id.UniqueId);
                        }

                    }
                    catch (Exception ex)
                    {
                        // This catch counts and traces the failure but leaves error unchanged.
                        // Only failures outside it, such as the first bind, set error.
                        nErrorcount++;
                        errornumber++;
                        Write_trace("Error in contact "+ex.ToString()); 
                    }

                }
                catch (Exception ex)
                {
                    // Reached mainly when the first bind fails. The message goes back through the
                    // ref error parameter, and both counters are raised.
                    error = ex.Message;
                    nErrorcount++;
                    errornumber++;
                    Write_trace("Error in contact "+ex.ToString()); 
                }
            }

            /// <summary>
            /// Adds one entry to the zip archive at destination_temp and saves it at once. Returns
            /// true only after Save succeeds, so callers record an entry path only when it is
            /// stored.
            /// </summary>
            public static bool addcalendarattachment(string folderpath, string attachmentfilename, byte[] content)
            {
                try
                {
                    // Makes sure a separator sits between folder and file name, so "Alice" and
                    // "Cal-1-a.pdf" become "Alice/Cal-1-a.pdf".
                    if (!folderpath.EndsWith("/"))
                    {
                        folderpath += "/";
                    }

                    // The archive is opened and saved again for each attachment. The DotNetZip
                    // constructor reads an existing file, or starts a new archive when the file
                    // does not exist.
                    using (ZipFile zipFile = new ZipFile(destination_temp))
                    {

                        // A negative threshold turns off DotNetZip's parallel deflate, so each
                        // entry is compressed on one thread.
                        zipFile.ParallelDeflateThreshold = -1;
                        // ZIP64 extensions are written only when entry sizes or counts need them.
                        zipFile.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;
                    

                        // An empty byte array is stored through the string overload as an empty
                        // entry.
                        if (content.Length != 0)
                        {
                            zipFile.AddEntry(folderpath + attachmentfilename, content);
                        }
                        else
                        {
                            zipFile.AddEntry(folderpath + attachmentfilename, "");
                        }

                        zipFile.Save();
                        return true;

                        
                    }
                }
                catch (Exception ex)
                {
                    // Any failure returns false, including AddEntry's exception when an entry of
                    // the same name already exists. The caller then leaves that path out.
                    Write_trace("Error in adding calendar attachment " + ex.ToString());
                }
                return false;
            }
            /// <summary>
            /// Keeps only the part after the last '/' or '\', so "a/b\c.txt" gives "c.txt" and a
            /// name without separators is returned unchanged. Null or empty is returned as is.
            /// </summary>
            private static string AttachmentEntryName(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return name;
                }
                int separator = name.LastIndexOfAny(new char[] { '/', '\\' });
                return separator >= 0 ? name.Substring(separator + 1) : name;
            }

            /// <summary>
            /// Loads an item's attachments and stores each file attachment with content under
            /// folderpath in the archive. Returns the stored paths, each prefixed by ';', or an
            /// empty string when nothing was stored.
            /// </summary>
            public static string GetAttachmentsFromEmail(ExchangeService service, ItemId itemId, string folderpath)
            {

                string attachmententries = "";
                try
                {
                    // Only the attachment collection is requested, and the item is bound as an
                    // Appointment.
                    PropertySet properties = new PropertySet(ItemSchema.Attachments);
                    var item = Appointment.Bind(service, itemId, properties);
                    // Counts the attachments so that two of one name read in the same millisecond
                    // get different entry names.
                    int attachmentnumber = 0;
                    // Attachments that are not FileAttachment, such as item attachments, are
                    // skipped.
                    foreach (Attachment attachment in item.Attachments)
                    {
                        if (attachment is FileAttachment)
                        {
                            FileAttachment fileAttachment = attachment as FileAttachment;
                            // Load fetches the attachment content from the server, which is needed
                            // before Content is read.
                            fileAttachment.Load();


                            string timestamp = "";
                            try
                            {
                                // Milliseconds since DateTime.MinValue, followed by the
                                // post-incremented counter. A reading of 100.5 with counter 0
                                // gives "100.50", and the counter is 1 afterwards. If this throws,
                                // the timestamp stays empty.
                                timestamp = (DateTime.Now - DateTime.MinValue).TotalMilliseconds.ToString() + attachmentnumber++.ToString();
                            }
                            catch (Exception exc)
                            { }

                            byte[] content = fileAttachment.Content;
                            // Attachments with null content are neither stored nor listed.
                            if (content != null)
                            {
                                // folderpath keeps the appended '/' across iterations, so the
                                // slash is added at most once.
                                if (!folderpath.EndsWith("/"))
                                {
                                    folderpath += "/";
                                }
                                // With timestamp "100.50" and name "x/report.pdf" this gives
                                // "Cal-100.50-report.pdf". A null name leaves "Cal-100.50-".
                                string entryname = "Cal-" + timestamp + "-" + AttachmentEntryName(fileAttachment.Name);
                                if(addcalendarattachment(folderpath, entryname, content))
                                {
                                    // Two stored files under "Alice/" produce
                                    // ";Alice/Cal-…-a.pdf;Alice/Cal-…-b.pdf", with a leading ';'.
                                    attachmententries = attachmententries + ";" + folderpath + entryname;
                                }
                            }
                            // Printed for every file attachment, including ones with null content
                            // that were not stored.
                            Console.WriteLine("File attachment name: " + fileAttachment.Name);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The paths gathered before the failure are still returned, and only
                    // nErrorcount is raised here.
                    Write_trace("Error in GetAttachmentsFromEmail " + exc.ToString());
                    nErrorcount++;
                }
                return attachmententries;
            }
            /// <summary>
            /// The first bind collects required and optional attendee addresses. The second bind
            /// fetches the MIME content and the attachment flag. Attachments are exported into the
            /// archive under the display name, and their paths join the attendee lines as the
            /// metadata for the .ics content.
            /// </summary>
            public  static void Exportindividualappointment(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, ref string error)
            {



                try
                {

                    // props is a ref parameter, so the caller's set is replaced. After the call it
                    // holds the last set assigned below.
                    props = new PropertySet(BasePropertySet.FirstClassProperties);

                    Appointment myapointment = Appointment.Bind(service, item.Id, props);
                    int attendeecount = myapointment.RequiredAttendees.Count;
                    string required = "";
                    string optional = "";
                    string strExtendedBody = "";
                    // Each address is prefixed with ';'. Attendees a@x and b@y give "Required
                    // =;a@x;b@y" followed by a newline.
                    for (int i = 0; i < attendeecount; i++)
                    {
                        string addr = myapointment.RequiredAttendees[i].Address;
                        required = required + ";" + addr;
                    }
                    strExtendedBody = "Required ="+required+Environment.NewLine;
                    attendeecount = myapointment.OptionalAttendees.Count;
                    for (int i = 0; i < attendeecount; i++)
                    {
                        string addr = myapointment.OptionalAttendees[i].Address;
                  
                        optional = optional + ";" + addr;
                    }

                    // With no optional attendees the line is just "Optional =" plus a newline.
                    strExtendedBody = strExtendedBody + "Optional =" + optional + Environment.NewLine;

                    // This set supplies the MIME content and HasAttachments that the attendee bind
                    // did not request.
                    props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.HasAttachments);

                    try
                    {
                        // myapointment is replaced, so the MIME content written below comes from
                        // this bind.
                        myapointment = Appointment.Bind(service, item.Id, props);
                        if (myapointment.HasAttachments)
                        {
                            // The display name is used as the archive folder for attachment
                            // entries.
                            string attachmententries = GetAttachmentsFromEmail(service, item.Id, displayname);
                            // An empty result has length 0 and adds no line. Any stored entry
                            // gives at least ";" plus a path, which is longer than 1.
                            if (attachmententries.Length > 1)
                            {
                                strExtendedBody = strExtendedBody + "Attachment =" + attachmententries + Environment.NewLine;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Write_trace("Error in Appointment Schema "+ex.ToString()); 
                            nErrorcount++;
                        errornumber++;
                        // Returning here skips the write, so the appointment is not exported when
                        // this step fails.
                        return;
                    }
                    if (item.Subject == null)
                    {
                        writemailbytearray(myapointment.MimeContent.Content, "No Subject", ".ics", destination, displayname, strExtendedBody, item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(myapointment.MimeContent.Content, item.Subject, ".ics", destination, displayname, strExtendedBody, item.Id.UniqueId);
                    }



                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    nErrorcount++;
                    errornumber++;
                    Write_trace("Error in Appointment base properties "+ex.ToString()); 
                }
            }

            /// <summary>
            /// Exports a message as .eml with an empty metadata string. props is replaced through
            /// ref by a set that includes the MIME content.
            /// </summary>
            public  static void ExportindividualMail(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, ref string error)
            {
                try
                {

                    props = new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.Subject, ItemSchema.MimeContent);

                    EmailMessage Absolutemsg = EmailMessage.Bind(service, item.Id, props);

                    // The null check is made on the bound message. When it has a subject,
                    // item.Subject is the value passed on.
                    if (Absolutemsg.Subject == null)
                    {
                        writemailbytearray(Absolutemsg.MimeContent.Content, "No Subject", ".eml", destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(Absolutemsg.MimeContent.Content, item.Subject, ".eml", destination, displayname, "", item.Id.UniqueId);
                    }
                }
                catch (Exception ex)
                {

                    error = ex.Message;
                    nErrorcount++;
                    errornumber++;
                    Write_trace("Error in Mail"+ex.ToString()); 
                }




            }

            /// <summary>
            /// Chooses a file suffix from the item class, then binds the item as an EmailMessage
            /// and writes its MIME content under that suffix.
            /// </summary>
            public static void Exportindividualmeeting(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, string itemclass, ref string error)
            {

                //Meeting req, meeting canceled, response positive


                try
                {
                    string mailformat = "";
                    // Comparisons are done in lower case, so "IPM.Schedule.Meeting.Resp.Neg" maps
                    // to ".neg.meeting". A null itemclass throws into the outer catch.
                    if (itemclass.ToLower() == "ipm.schedule.meeting.request")
                    {
                        mailformat = ".request.meeting";
                    }
                    else if (itemclass.ToLower() == "ipm.schedule.meeting.canceled")
                    {
                        mailformat = ".canceled.meeting";
                    }
                    else if (itemclass.ToLower() == "ipm.schedule.meeting.resp.pos")
                    {
                        mailformat = ".pos.meeting";
                    }
                    else if (itemclass.ToLower() == "ipm.schedule.meeting.resp.neg")
                    {
                        mailformat = ".neg.meeting";
                    }
                    else if (itemclass.ToLower() == "ipm.schedule.meeting.resp.tent")
                    {
                        mailformat = ".tent.meeting";
                    }
                    else
                    {
                        // Any class not listed above is written with the request suffix.
                        mailformat = ".request.meeting";

                    }
                    // Only MIME content, id and subject are needed to write the item.
                    props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject);
                    try
                    {
                        EmailMessage absoluteDetails = EmailMessage.Bind(service, item.Id, props);


                        if (item.Subject == null)
                        {

                            writemailbytearray(absoluteDetails.MimeContent.Content, "No Subject", mailformat, destination, displayname, "", item.Id.UniqueId);
                        }
                        else
                        {
                            writemailbytearray(absoluteDetails.MimeContent.Content, item.Subject, mailformat, destination, displayname, "", item.Id.UniqueId);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Write_trace("Error in Export Meeting :"+ex.ToString()); 
                            nErrorcount++;
                        errornumber++;
                        // The return skips the outer catch, so a bind or write failure is counted
                        // only once.
                        return;
                    }

                }
                catch (Exception ex)
                {

                    error = ex.Message;
                    nErrorcount++;
                    errornumber++;
                    Write_trace("Error " + ex.ToString());

                }


            }


            /// <summary>
            /// Maps four task-request classes to suffixes, then writes the MIME content in the same
            /// way as meeting messages.
            /// </summary>
            public  static void Exportindividualtaskrequest(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, string itemclass, ref string error)
            {

                try
                {
                    string mailformat = "";
                    // "IPM.TaskRequest.Accept" gives ".accept.taskrequest". For any class not
                    // listed, mailformat stays empty and is passed on as it is.
                    if (itemclass.ToLower() == "ipm.taskrequest.accept")
                    {
                        mailformat = ".accept.taskrequest";
                    }
                    else if (itemclass.ToLower() == "ipm.taskrequest.decline")
                    {
                        mailformat = ".decline.taskrequest";
                    }
                    else if (itemclass.ToLower() == "ipm.taskrequest")
                    {
                        mailformat = ".taskrequest";
                    }
                    else if (itemclass.ToLower() == "ipm.taskrequest.update")
                    {
                        mailformat = ".update.taskrequest";
                    }

                    props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject);
                    try
                    {
                        EmailMessage absoluteDetails = EmailMessage.Bind(service, item.Id, props);
                        if (item.Subject == null)
                            writemailbytearray(absoluteDetails.MimeContent.Content, "No Subject", mailformat, destination, displayname, "", item.Id.UniqueId);
                        else
                            writemailbytearray(absoluteDetails.MimeContent.Content, item.Subject, mailformat, destination, displayname, "", item.Id.UniqueId);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Write_trace("Error Exporting in taskrequest"+ex.ToString()); 
                            nErrorcount++;
                        errornumber++;
                        return;
                    }

                }
                catch (Exception ex)
                {
                    // The outer catch records the message and the trace without changing either
                    // counter.
                    error = ex.Message;
                    Write_trace("Error " + ex.ToString());
                }




            }

            /// <summary>
            /// Writes the item's MIME content under the ".journal" suffix with an empty metadata
            /// string.
            /// </summary>
            public  static void Exportindividualjournal(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, ref string error)
            {

                try
                {


                    // props is replaced through ref with just the properties needed for the write.
                    props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject);
                    try
                    {
                        EmailMessage absoluteDetails = EmailMessage.Bind(service, item.Id, props);
                        if (item.Subject == null)
                            writemailbytearray(absoluteDetails.MimeContent.Content, "No Subject", ".journal", destination, displayname, "", item.Id.UniqueId);
                        else
                            writemailbytearray(absoluteDetails.MimeContent.Content, item.Subject, ".journal", destination, displayname, "", item.Id.UniqueId);

                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Write_trace("Error Exporting in journal" + ex.ToString());
                        nErrorcount++;
                        errornumber++;
                        return;
                    }

                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Write_trace("Error " + ex.ToString());
                }



            }

            /// <summary>
            /// Reads five integer note properties into XML metadata, then binds the item again to
            /// write its MIME content as ".note". A failure in the first step still lets the export
            /// go ahead with empty metadata.
            /// </summary>
            public  static void Exportindividualnotes(ref ExchangeService service, Microsoft.Exchange.WebServices.Data.Item item, ref PropertySet props, string destination, string displayname, ref string error)
            {

                // Declared outside both try blocks so the value built in the first block reaches
                // the write in the second.
                string strExtendedBody = "";

                try
                {
                    // Property-set GUID for the five named properties below, used as given.
                    Guid PSETID_Note = new Guid("0006200E-0000-0000-C000-000000000046");
                    // props is assigned before the property reads, so the later export bind still
                    // requests MimeContent when reading the note properties fails.
                    props = new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.MimeContent, ItemSchema.Id);


                    // All five are read as integers, so their ToString values hold no characters
                    // that need XML escaping.
                    ExtendedPropertyDefinition edtPTop = new ExtendedPropertyDefinition(PSETID_Note, 0x8B05, MapiPropertyType.Integer);
                    ExtendedPropertyDefinition edtPLeft = new ExtendedPropertyDefinition(PSETID_Note, 0x8B04, MapiPropertyType.Integer);
                    ExtendedPropertyDefinition edtPHeight = new ExtendedPropertyDefinition(PSETID_Note, 0x8B03, MapiPropertyType.Integer);
                    ExtendedPropertyDefinition edtPWidth = new ExtendedPropertyDefinition(PSETID_Note, 0x8B02, MapiPropertyType.Integer);
                    ExtendedPropertyDefinition edtPColor = new ExtendedPropertyDefinition(PSETID_Note, 0x8B00, MapiPropertyType.Integer);
                    PropertySet propertySet = new PropertySet(BasePropertySet.FirstClassProperties);
                    propertySet.Add(edtPTop);
                    propertySet.Add(edtPLeft);
                    propertySet.Add(edtPHeight);
                    propertySet.Add(edtPWidth);
                    propertySet.Add(edtPColor);

                    // This bind uses propertySet, not props, so it carries the extended values but
                    // not the MIME content.
                    EmailMessage absoluteDetails = EmailMessage.Bind(service, item.Id, propertySet);


                    // A note with color 3, height 200, width 300, top 10 and left 20 gives
                    // <root><color>3</color><height>200</height><width>300</width><top>10</top><left>20</left></root>.
                    strExtendedBody = "<root><color>";
                    object objcolor = null;
                    if (absoluteDetails.TryGetProperty(edtPColor, out objcolor))
                    {
                        string color = objcolor.ToString();
                        strExtendedBody = strExtendedBody + color + "</color>";
                    }
                    else
                    {
                        strExtendedBody += "</color>";
                    }
                    object objheight = null;
                    strExtendedBody += "<height>";
                    if (absoluteDetails.TryGetProperty(edtPHeight, out objheight))
                    {
                        string height = objheight.ToString();
                        strExtendedBody = strExtendedBody + height + "</height>";
                    }
                    else
                    {
                        strExtendedBody += "</height>";
                    }
                    object objwidth = null;
                    strExtendedBody += "<width>";
                    if (absoluteDetails.TryGetProperty(edtPWidth, out objwidth))
                    {
                        string width = objwidth.ToString();
                        strExtendedBody = strExtendedBody + width + "</width>";
                    }
                    else
                    {
                        strExtendedBody += "</width>";
                    }
                    object objtop = null;
                    strExtendedBody += "<top>";
                    if (absoluteDetails.TryGetProperty(edtPTop, out objtop))
                    {
                        string top = objtop.ToString();
                        strExtendedBody = strExtendedBody + top + "</top>";
                    }
                    else
                    {
                        strExtendedBody += "</top>";
                    }
                    object objleft = null;
                    strExtendedBody += "<left>";
                    if (absoluteDetails.TryGetProperty(edtPLeft, out objleft))
                    {
                        string left = objleft.ToString();
                        strExtendedBody = strExtendedBody + left + "</left>";
                    }
                    else
                    {
                        strExtendedBody = strExtendedBody + "</left>";
                    }



                    strExtendedBody = strExtendedBody + "</root>";
                }
                catch (Exception ex)
                {
                    Write_trace("Error in reading note properties " + ex.ToString());
                    // Reset so that a partly built string is not passed to the export.
                    strExtendedBody = "";
                }


                try
                {
                    // The second bind uses props, which includes MimeContent, id and the
                    // first-class properties.
                    EmailMessage absoluteitem = EmailMessage.Bind(service, item.Id, props);
                    if (item.Subject == null)
                    {
                        writemailbytearray(absoluteitem.MimeContent.Content, "No Subject", ".note", destination, displayname, strExtendedBody, item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(absoluteitem.MimeContent.Content, item.Subject, ".note", destination, displayname, strExtendedBody, item.Id.UniqueId);
                    }

                }
                catch (Exception ex)
                {

                    error = ex.Message;
                    Write_trace("Error Exporting in Notes" + ex.ToString());
                    nErrorcount++;
                    errornumber++;
                    // Only this step sets error and raises the counters. A failure in the property
                    // step is only traced.
                    return;
                }

            }

            /// <summary>
            /// Encodes the text as UTF-8 and then as Base64, so "ab" becomes the bytes 0x61 0x62
            /// and then "YWI=".
            /// </summary>
            public  static string Base64Encode(string plainText)
            {
                string base64 = "";
                try
                {
                    // Null input makes GetBytes throw, and the empty catch then leaves the result
                    // as an empty string.
                    var Textbytes = Encoding.UTF8.GetBytes(plainText);
                    base64 = Convert.ToBase64String(Textbytes);
                }
                catch (Exception ex)
                { }
                return base64;
            }



        }

    }
