/*
 * Restores backed-up mailbox items into an Exchange mailbox through the EWS managed API.
 * uploadmailitems, and the older uploadmailitems_bac, choose a handler from the file extension and
 * pass it the service, the target folder, the extracted file path and the zip file name. The
 * journal, mail, other-mail, contact and appointment handlers look up an item id in Guid_restore
 * keyed by that zip file name. They bind the existing item when that id resolves, or build a new
 * one otherwise. The MIME-based handlers then load the whole file as MIME content and Save,
 * falling back to Update, while contacts are parsed from vCard text and handed to CreateContact.
 * Errors are caught and passed to Write_trace rather than rethrown, so one bad file does not stop
 * the caller's loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft;
using Microsoft.Exchange.WebServices.Data;
using System.Security;
using System.Security.Cryptography;
using System.Management.Automation;
using Ionic.Zip;
using System.Text.RegularExpressions;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Restores one journal file as an EmailMessage of class IPM.Activity in the given folder.
        /// When Guid_restore holds a resolvable id for zipfilename, the server item with that id is
        /// updated instead of a new item being created.
        /// </summary>
        private static void uploaditemjournal(ref ExchangeService service, ref FolderId folder, string path,string zipfilename = "")
        {
            try
            {
                Write_trace("Entered into uploaditemjournal");

                string s_itemClass = "IPM.Activity";
                
                // initialize with null
                Microsoft.Exchange.WebServices.Data.EmailMessage obj_email = null;

                // The value must be an EWS item id string because it is wrapped in an ItemId for
                // Bind; a null result selects the new-item path.
                string guidid = (string)Guid_restore[zipfilename];
                bool guidIdexist = false;
                
                //Check if guid is present in incoming hashtable
                if (guidid != null)
                {
                   
                    // A failed Bind, such as for an id that no longer exists, is swallowed;
                    // guidIdexist stays false, so the block below builds a new item and the
                    // restore adds a fresh item instead of overwriting.
                    try
                    {
                        // Get Email by Guid
                        obj_email = Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(service, new ItemId(guidid));
                        guidIdexist = true;
                    }
                    catch (Exception e_ian)
                    {
                    }
                }
                else
                {
                    // On this path guidIdexist is still false, so the block below replaces this
                    // message with another new one; both no-guid and failed-bind paths end with a
                    // fresh IPM.Activity item.
                    obj_email = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);
                    obj_email.ItemClass = s_itemClass;
                }
                
                // if item not exist
                if (!guidIdexist)
                {
                    // initialize with new Email
                    obj_email = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);
                    // Only fresh items get the IPM.Activity class; a bound item keeps the class it
                    // already has on the server.
                    obj_email.ItemClass = s_itemClass;
                }
                
                // if the item is null we simple return
                if (obj_email == null)
                {
                    return;
                }
                // restore the content here
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // we create a byte[] assign file length and read it
                    byte[] data = new byte[fs.Length];
                    // br counts the bytes still to read and offset is where the next chunk lands,
                    // because FileStream.Read may return fewer bytes than asked. For a 10,000-byte
                    // file, a first read of 4,096 gives offset 4,096 and br 5,904, and the loop
                    // goes on until br reaches 0 or Read returns 0 at end of stream.
                    int br = (int)fs.Length;
                    int offset = 0;
                    // assign the file length
                    while (br > 0)
                    {
                        // Read the file
                        int bytes = fs.Read(data, offset, br);
                        // if read is 0 we break
                        if (bytes == 0)
                        {
                            break;
                        }
                        offset += bytes;
                        br -= bytes;
                    }

                    // set as UTF-8
                    obj_email.MimeContent = new Microsoft.Exchange.WebServices.Data.MimeContent("UTF-8", data);
                }

                // The extended property with tag 0xE07, typed as an integer, is set to 1 on every
                // journal item, with no Drafts exception as in the mail handlers.
                ExtendedPropertyDefinition propDefn = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
                // set this to 1
                obj_email.SetExtendedProperty(propDefn, 1);

                // Save only works for an item that has no server id yet; for an item bound by its
                // id it throws, and the fallback Update writes the new MIME content and property
                // to that item with AutoResolve. If Update also fails, the Save exception es is
                // traced and eu is dropped.
                try
                {
                    // Save the Item 
                    obj_email.Save(folder);
                }
                catch (Exception es)
                {
                    // if cant save we update it
                    try
                    {
                        obj_email.Update(ConflictResolutionMode.AutoResolve);
                    }
                    catch (Exception eu)
                    {
                        Write_trace("Error in uploaditemjournal " + es.ToString());
                    }
                }
                
                obj_email = null;
            }
            catch (Exception ex)
            {
                // Covers failures outside the save step, such as a missing file at path or a
                // Guid_restore lookup error; nothing is rethrown to the dispatcher.
                Write_trace("Error in uploaditemjournal " + ex.ToString());
            }
        }
        /// <summary>
        /// Restores any file whose extension the dispatchers do not recognise, as an EmailMessage
        /// whose ItemClass comes from getextra_itemclass(path). It takes only a FolderId, so the
        /// folder is bound on the server to read its name before the property step.
        /// </summary>
        private static void uploaditemextramail(ref ExchangeService service, ref FolderId folder, string path, string zipfilename = "")
        {
            try
            {
                Write_trace("Entered into upload email");

                // initialize with null
                Microsoft.Exchange.WebServices.Data.EmailMessage obj_email = null;

                string guidid = (string)Guid_restore[zipfilename];
                // Called for every file, including ones whose id binds to an existing item, where
                // the class is then not used.
                string IPM_item = getextra_itemclass(path);
                //If yes bind the guid created in temporary connection to production connection
                bool guidIdexist = false;
                if (guidid != null)
                {

                    try
                    {
                        // Get Email by Guid
                        obj_email = Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(service, new ItemId(guidid));
                        guidIdexist = true;
                    }
                    catch (Exception e_ian)
                    {
                    }
                }
                else
                {
                    // Unlike the journal and mail handlers, this path sets guidIdexist to true so
                    // the message built here is kept; the block below then runs only when an id
                    // was given but Bind failed.
                    guidIdexist = true;
                    // initialize with new Email
                    obj_email = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);

                    obj_email.ItemClass = IPM_item;
                    Write_trace("Creating itemclass ::" + IPM_item);
                }
                // if item not exist
                if (!guidIdexist)
                {
                    // initialize with new Email
                    obj_email = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);
                    // A failed Bind gets the same class as the no-guid path, so every new item
                    // created here carries IPM_item.
                    obj_email.ItemClass = IPM_item;
                }
                    
                       
                
                // if the item is null we simple return
                if (obj_email == null)
                {
                    return;
                }
                // restore the content here
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // we create a byte[] assign file length and read it
                    byte[] data = new byte[fs.Length];
                    // Same chunked read as in uploaditemjournal: the whole file is read into data,
                    // and the loop stops when br reaches 0 or Read returns 0.
                    int br = (int)fs.Length;
                    int offset = 0;
                    // assign the file length
                    while (br > 0)
                    {
                        // Read the file
                        int bytes = fs.Read(data, offset, br);
                        // if read is 0 we break
                        if (bytes == 0)
                        {
                            break;
                        }
                        offset += bytes;
                        br -= bytes;
                    }

                    // set as UTF-8
                    obj_email.MimeContent = new Microsoft.Exchange.WebServices.Data.MimeContent("UTF-8", data);
                }

                // the property is not set for the drafts folder
                if (Folder.Bind(service, folder).DisplayName != "Drafts")
                {
                    // Folder.Bind costs one extra server call per item just to read the display
                    // name. The comparison is exact and case-sensitive, so a drafts folder shown
                    // under any other name still gets the property.
                    ExtendedPropertyDefinition propDefn = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
                    // set this to 1
                    obj_email.SetExtendedProperty(propDefn, 1);
                }

                // Same Save-then-Update fallback as the journal handler. A failed update is traced
                // with the text "Error in uploaditememail", the same text uploaditemmail uses, so
                // log lines from the two handlers look alike.
                try
                {
                    // Save the Item 
                    obj_email.Save(folder);
                }
                catch (Exception es)
                {
                    // if cant save we update it
                    try
                    {
                        obj_email.Update(ConflictResolutionMode.AutoResolve);
                    }
                    catch (Exception eu)
                    {
                        Write_trace("Error in uploaditememail " + es.ToString() ) ;
                    }
                }
                obj_email = null;
            }
            catch (Exception ex)
            {
                // Catches failures such as Folder.Bind throwing for an unknown folder id, which
                // ends the restore of this one file.
                Write_trace("Error in uploaditemextramail " + ex.ToString());
            }
        }


        /// <summary>
        /// Restores an .eml file into an already bound Folder, so DisplayName and Id are read from
        /// the object without a server call. New messages get no ItemClass here, unlike the journal
        /// and extramail handlers.
        /// </summary>
        private static void uploaditemmail(ref ExchangeService service, ref Folder folder, string path, string zipfilename = "")
        {
            try
            {
                Write_trace("Entered into upload email");

                // initialize with null
                Microsoft.Exchange.WebServices.Data.EmailMessage obj_email = null;

                // Same Guid_restore lookup as the other handlers; a non-null value triggers a
                // Bind, and null leads to a new message.
                string guidid = (string)Guid_restore[zipfilename];

                //If yes bind the guid created in temporary connection to production connection
                bool guidIdexist = false;

                //Check if guid is present in incoming hashtable
                if (guidid != null)
                {

                    // A failed Bind leaves guidIdexist false, so a new message is built below and
                    // the restore adds a copy instead of updating the item the id named.
                    try
                    {
                        // Get Email by Guid
                        obj_email = Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(service, new ItemId(guidid));
                        guidIdexist = true;
                    }
                    catch (Exception e_ian)
                    {
                    }
                }
                else
                {
                    // initialize with new Email
                    obj_email = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);
                }
                // if item not exist
                if (!guidIdexist)
                {
                    // initialize with new Email
                    obj_email = new Microsoft.Exchange.WebServices.Data.EmailMessage(service);
                }


                // if the item is null we simple return
                if (obj_email == null)
                {
                    return;
                }
                // restore the content here
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // we create a byte[] assign file length and read it
                    byte[] data = new byte[fs.Length];
                    // Chunked read of the whole .eml file, as in the other handlers, before it is
                    // attached as UTF-8 labelled MIME content.
                    int br = (int)fs.Length;
                    int offset = 0;
                    // assign the file length
                    while (br > 0)
                    {
                        // Read the file
                        int bytes = fs.Read(data, offset, br);
                        // if read is 0 we break
                        if (bytes == 0)
                        {
                            break;
                        }
                        offset += bytes;
                        br -= bytes;
                    }

                    // set as UTF-8
                    obj_email.MimeContent = new Microsoft.Exchange.WebServices.Data.MimeContent("UTF-8", data);
                }

                // the property is not set for the drafts folder
                if (folder.DisplayName.ToString() != "Drafts")
                {
                    // Skipped only when the passed folder's display name is exactly "Drafts"; the
                    // ToString call on the string value changes nothing.
                    ExtendedPropertyDefinition propDefn = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
                    // set this to 1
                    obj_email.SetExtendedProperty(propDefn, 1);
                }

                // New messages are created in folder.Id; a bound message makes Save throw, and
                // Update writes to it instead, with only the Save exception traced if both fail.
                try
                {
                    // Save the Item 
                    obj_email.Save(folder.Id);
                }
                catch (Exception es)
                {
                    // if cant save we update it
                    try
                    {
                        obj_email.Update(ConflictResolutionMode.AutoResolve);
                    }
                    catch (Exception eu)
                    {
                        Write_trace("Error in uploaditememail "  + es.ToString());
                    }
                }
                obj_email = null;
            }
            catch (Exception ex)
            {
                Write_trace("Error in uploaditemmail " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a contact from a vCard file. Recognised properties are read into locals, and the
        /// rest go through ImportContactDetail into a dictionary. An existing contact is bound by
        /// its Guid_restore id, or a new one is created, and the collected values are copied onto
        /// it. The contact is then passed with contactprop and deleteditems to CreateContact; no
        /// save happens in this method.
        /// </summary>
        private static void uploaditemcontact(ref ExchangeService service, ref FolderId folder,string path,string zipfilename ="",string contactprop = "",bool deleteditems = false)
        {
            try
            {
                Write_trace("Entered into uploaditemcontact");
                // values read from the vcard
                string notes = "";
                string manager = "";
                string assistant = "";
                string jobtitle = "";
                string imaddress = "";
                string surname = "";
                string middlename = "";
                string givenname = "";
                string nameprefix = "";
                string generation = "";
                string businessfax = "";
                string homefax = "";
                string otherfax = "";
                string pager = "";
                string assistantphone = "";
                string ttytddphone = "";
                string callback = "";
                string companyphone = "";
                string radiophone = "";
                string spouse = "";
                string nickname = "";
                string homepage = "";
                string telex = "";
                string businesspage = "";
                string birthday = "";
                string anniversary = "";
                string carphone = "";
                string otherphone = "";

                // read the vcard line by line
                using (System.IO.StreamReader reader = new System.IO.StreamReader(path))
                {
                    string line;
                    // Filled only by ImportContactDetail for keys the chain below does not match;
                    // later read for office location and handed to CreateContact.
                    Dictionary<ContactSchemaProperties, string> contactdetails = new Dictionary<ContactSchemaProperties, string>();
                    bool createcontact = true;
                    // The do-while runs once more with line null after the last line;
                    // IsNullOrWhiteSpace skips that pass and the loop condition ends it. Blank
                    // lines and lines with no colon are ignored.
                    do
                    {
                        line = reader.ReadLine();
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // The first colon splits key from value, so later colons stay in the
                            // value: "NOTE:Call at 10:30" gives key "NOTE" and value "Call at
                            // 10:30".
                            int pos = line.IndexOf(":");
                            if (pos >= 0)
                            {
                                string key = null;
                                string value = null;
                                // A line starting "N;LANGUAGE" enters this branch but is not
                                // parsed, so key stays null and the line is dropped by the null
                                // check below.
                                if (line.StartsWith("N:") || line.StartsWith("N;LANGUAGE"))
                                {
                                    if (line.StartsWith("N:"))
                                    {
                                        try
                                        {
                                            // split the name parts
                                            key = "Names";
                                            value = line.Substring(pos + 1);
                                            // Parts are taken in the order surname, given, middle,
                                            // prefix, generation: "N:S;G;M;P;X" fills all five.
                                            // With "N:S;G" only surname and givenname are set
                                            // before names[2] throws, and the catch leaves the
                                            // other three empty. A single part sets nothing.
                                            string[] names = value.Split(new char[] { ';' });
                                            if (names.Length >= 2)
                                            {
                                                surname = names[0];
                                                givenname = names[1];
                                                middlename = names[2];
                                                nameprefix = names[3];
                                                generation = names[4];
                                            }
                                        }
                                        catch (Exception e_n)
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    // The key keeps its parameters, for example "TEL;TYPE=PAGER",
                                    // and the chain below matches on prefixes of this full key.
                                    key = line.Substring(0, pos);
                                    value = line.Substring(pos + 1);
                                    // the address goes on in the next line when that line is folded
                                    if (key.StartsWith("ADR;"))
                                    {
                                        string nextline = "";
                                        // Peek returning a space means the next physical line
                                        // continues this one. That one continuation line is read,
                                        // its leading space dropped, and it is appended to the
                                        // address. A continuation starting with "LABEL;" is still
                                        // consumed, but discarded. At end of stream Peek returns
                                        // -1 and nothing is read.
                                        if (reader.Peek() == ' ')
                                            nextline = reader.ReadLine().Substring(1);
                                        if (!nextline.StartsWith("LABEL;"))
                                        {
                                            value += nextline;
                                        }
                                    }
                                }
                                // lines without a key are skipped
                                if (key == null)
                                {
                                    // In a do-while, continue jumps to the while condition, so
                                    // parsing resumes with the next line.
                                    continue;
                                }
                                // This test stands outside the else-if chain, so a NOTE key also
                                // runs through the chain, matches none of its prefixes and is
                                // handed to ImportContactDetail too.
                                if (key.StartsWith("NOTE"))
                                {
                                    notes = value;
                                }
                                // Only the first matching prefix is used, and a repeated key
                                // overwrites the earlier value, so the last such line in the card
                                // wins. "TEL;TYPE=FAX" does not catch "TEL;TYPE=WORK,FAX" or
                                // "TEL;TYPE=HOME,FAX", because those differ right after "TYPE=".
                                if (key.StartsWith("TEL;TYPE=FAX"))
                                {
                                    otherfax = value;
                                }
                                else if (key.StartsWith("EMAIL;TYPE=TLX"))
                                {
                                    telex = value;
                                }
                                else if (key.StartsWith("TEL;TYPE=PAGER"))
                                {
                                    pager = value;
                                }
                                else if (key.StartsWith("X-MS-TEL;TYPE=ASSISTANT"))
                                {
                                    assistantphone = value;
                                }
                                else if (key.StartsWith("X-MS-TEL;TYPE=TTYTDD"))
                                {
                                    ttytddphone = value;
                                }
                                else if (key.StartsWith("X-MS-TEL;TYPE=CALLBACK"))
                                {
                                    callback = value;
                                }
                                else if (key.StartsWith("X-MS-TEL;TYPE=COMPANY"))
                                {
                                    companyphone = value;
                                }
                                else if (key.StartsWith("X-MS-TEL;TYPE=RADIO"))
                                {
                                    radiophone = value;
                                }
                                else if (key.StartsWith("X-MS-SPOUSE;TYPE=N"))
                                {
                                    spouse = value;
                                }
                                else if (key.StartsWith("NICKNAME"))
                                {
                                    nickname = value;
                                }
                                else if (key.StartsWith("X-MS-INTERESTS"))
                                {
                                    // interests are not restored
                                }
                                else if (key.StartsWith("URL;TYPE=HOME"))
                                {
                                    homepage = value;
                                }
                                else if (key.StartsWith("URL;TYPE=WORK"))
                                {
                                    businesspage = value;
                                }
                                else if (key.StartsWith("BDAY;"))
                                {
                                    // Only a BDAY key with parameters matches here; a plain
                                    // "BDAY:" line has key "BDAY", fails this prefix and goes to
                                    // ImportContactDetail. The same holds for "X-MS-ANNIVERSARY;"
                                    // below.
                                    birthday = value;
                                }
                                else if (key.StartsWith("X-MS-ANNIVERSARY;"))
                                {
                                    anniversary = value;
                                }
                                else if (key.StartsWith("X-MS-MANAGER"))
                                {
                                    manager = value;
                                }
                                else if (key.StartsWith("X-MS-ASSISTANT"))
                                {
                                    assistant = value;
                                }
                                else if (key.StartsWith("X-MS-IMADDRESS"))
                                {
                                    imaddress = value;
                                }
                                else if (key.StartsWith("TITLE"))
                                {
                                    jobtitle = value;
                                }
                                else if (key.StartsWith("TEL;TYPE=WORK,FAX"))
                                {
                                    businessfax = value;
                                }
                                else if (key.StartsWith("TEL;TYPE=CAR"))
                                {
                                    carphone = value;
                                }
                                else if (key.StartsWith("TEL;TYPE=VOICE"))
                                {
                                    // Matches any key beginning with "TEL;TYPE=VOICE", whatever
                                    // further types follow it.
                                    otherphone = value;
                                }
                                else if (key.StartsWith("TEL;TYPE=HOME,FAX"))
                                {
                                    homefax = value;
                                }
                                else
                                {
                                    // all other details
                                    try
                                    {
                                        // The reader is passed along, so ImportContactDetail can
                                        // read further lines itself; an exception there loses only
                                        // this property.
                                        ImportContactDetail(contactdetails, key, value, reader);
                                    }
                                    catch (Exception e_d)
                                    {
                                    }
                                }
                            }
                        }
                    } while (line != null);

                    if (createcontact)
                    {
                        // Same lookup as the mail handlers; only a non-null id triggers a Bind.
                        string guidid = (string)Guid_restore[zipfilename];
                        bool guidIdexist = false;
                        Microsoft.Exchange.WebServices.Data.Contact obj_contact = null;

                        //Check if guid is present in incoming hashtable
                        if (guidid != null)
                        {
                            try
                            {
                                // Get Contact by Guid
                                obj_contact = Microsoft.Exchange.WebServices.Data.Contact.Bind(service, new ItemId(guidid));
                                guidIdexist = true;
                                // When an existing contact binds, deleteditems is cleared, so
                                // CreateContact receives false for it whatever the caller passed.
                                deleteditems = false;
                            }
                            catch (Exception e_ian)
                            {
                                // A failed Bind falls back to a new contact; the !guidIdexist
                                // block below replaces it again with another new one.
                                obj_contact = new Microsoft.Exchange.WebServices.Data.Contact(service);
                                guidIdexist = false;
                            }
                        }
                        // if item not exist
                        if (!guidIdexist)
                        {
                            obj_contact = new Microsoft.Exchange.WebServices.Data.Contact(service);
                        }

                        // Every field below is assigned whether or not the card had it, so a bound
                        // contact receives the card's values, empty strings included.
                        obj_contact.JobTitle = jobtitle;
                        obj_contact.AssistantName = assistant;
                        obj_contact.Manager = manager;
                        // The file-as text is derived from surname and given name in "Surname,
                        // Given" form.
                        obj_contact.FileAsMapping = FileAsMapping.SurnameCommaGivenName;
                        obj_contact.Body = notes;
                        obj_contact.Surname = surname;
                        obj_contact.GivenName = givenname;
                        obj_contact.MiddleName = middlename;
                        obj_contact.Generation = generation;
                        obj_contact.PhoneNumbers[PhoneNumberKey.BusinessFax] = businessfax;
                        obj_contact.PhoneNumbers[PhoneNumberKey.HomeFax] = homefax;
                        obj_contact.PhoneNumbers[PhoneNumberKey.CompanyMainPhone] = companyphone;
                        obj_contact.PhoneNumbers[PhoneNumberKey.Callback] = callback;
                        obj_contact.PhoneNumbers[PhoneNumberKey.AssistantPhone] = assistantphone;
                        obj_contact.PhoneNumbers[PhoneNumberKey.RadioPhone] = radiophone;
                        obj_contact.PhoneNumbers[PhoneNumberKey.TtyTddPhone] = ttytddphone;
                        obj_contact.PhoneNumbers[PhoneNumberKey.Pager] = pager;
                        obj_contact.PhoneNumbers[PhoneNumberKey.Telex] = telex;
                        obj_contact.PhoneNumbers[PhoneNumberKey.CarPhone] = carphone;
                        obj_contact.PhoneNumbers[PhoneNumberKey.OtherTelephone] = otherphone;
                        obj_contact.PhoneNumbers[PhoneNumberKey.OtherFax] = otherfax;
                        obj_contact.NickName = nickname;
                        obj_contact.SpouseName = spouse;

                        // office location
                        try
                        {
                            // The dictionary indexer throws KeyNotFoundException when
                            // ImportContactDetail stored no office location, and the outer catch
                            // skips the step.
                            string officelocation = contactdetails[ContactSchemaProperties.OfficeLocation];
                            if (officelocation.Length > 0)
                            {
                                try
                                {
                                    // Written as an extended string property with tag 0x3A19; a
                                    // failure here is dropped and the contact is still passed on.
                                    ExtendedPropertyDefinition propOffice = new ExtendedPropertyDefinition(0x3A19, MapiPropertyType.String);
                                    obj_contact.SetExtendedProperty(propOffice, officelocation);
                                }
                                catch (Exception e_o)
                                {
                                }
                            }
                        }
                        catch (Exception e_ol)
                        {
                        }

                        try
                        {
                            // Convert.ToDateTime parses with the current culture; the empty
                            // default throws FormatException, which is caught and leaves Birthday
                            // unset. The anniversary below works the same way.
                            obj_contact.Birthday = Convert.ToDateTime(birthday);
                        }
                        catch (Exception e_b)
                        {
                        }
                        try
                        {
                            obj_contact.WeddingAnniversary = Convert.ToDateTime(anniversary);
                        }
                        catch (Exception e_w)
                        {
                        }

                        // business home page
                        if (businesspage.Length > 0)
                        {
                            try
                            {
                                // Stored as an extended string property with tag 0x3A51, and only
                                // when the card had a work URL.
                                ExtendedPropertyDefinition propBusinessPage = new ExtendedPropertyDefinition(0x3A51, MapiPropertyType.String);
                                obj_contact.SetExtendedProperty(propBusinessPage, businesspage);
                            }
                            catch (Exception e_bp)
                            {
                            }
                        }

                        // personal home page
                        if (homepage.Length > 0)
                        {
                            try
                            {
                                // Stored as an extended string property with tag 0x3A50, and only
                                // when the card had a home URL.
                                ExtendedPropertyDefinition propHomePage = new ExtendedPropertyDefinition(0x3A50, MapiPropertyType.String);
                                obj_contact.SetExtendedProperty(propHomePage, homepage);
                            }
                            catch (Exception e_hp)
                            {
                            }
                        }

                        // im addresses
                        if (imaddress.Length > 0)
                        {
                            try
                            {
                                // A list is split on ';' with empty parts removed: "A;B;C;D" fills
                                // slots 1 to 3 and drops D, "A;" fills only slot 1, and ";" fills
                                // nothing.
                                if (imaddress.Contains(";"))
                                {
                                    try
                                    {
                                        string[] imlist = imaddress.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (imlist.Length != 0)
                                        {
                                            if (imlist.Length == 1)
                                            {
                                                obj_contact.ImAddresses[ImAddressKey.ImAddress1] = imlist[0];
                                            }
                                            if (imlist.Length == 2)
                                            {
                                                obj_contact.ImAddresses[ImAddressKey.ImAddress1] = imlist[0];
                                                obj_contact.ImAddresses[ImAddressKey.ImAddress2] = imlist[1];
                                            }
                                            if (imlist.Length >= 3)
                                            {
                                                obj_contact.ImAddresses[ImAddressKey.ImAddress1] = imlist[0];
                                                obj_contact.ImAddresses[ImAddressKey.ImAddress2] = imlist[1];
                                                obj_contact.ImAddresses[ImAddressKey.ImAddress3] = imlist[2];
                                            }
                                        }
                                    }
                                    catch (Exception e_im)
                                    {
                                    }
                                }
                                else
                                {
                                    // A value with no semicolon goes whole into the first IM slot.
                                    obj_contact.ImAddresses[ImAddressKey.ImAddress1] = imaddress;
                                }
                            }
                            catch (Exception e_ia)
                            {
                            }
                        }

                        // name prefix
                        if (nameprefix.Length > 0)
                        {
                            try
                            {
                                // Written as an extended string property with tag 0x3A45, and only
                                // when the N line supplied a prefix.
                                ExtendedPropertyDefinition propPrefix = new ExtendedPropertyDefinition(0x3A45, MapiPropertyType.String);
                                obj_contact.SetExtendedProperty(propPrefix, nameprefix);
                            }
                            catch (Exception e_p)
                            {
                            }
                        }

                        // The contact goes by ref with the dictionary, folder, zip name,
                        // contactprop and deleteditems; saving it is left to CreateContact.
                        CreateContact(service, contactdetails, folder, ref obj_contact, zipfilename, contactprop, deleteditems);
                    }
                }
            }
            catch(Exception e)
            {
                Write_trace("Error in uploaditemcontact " + e.ToString());
            }
        }


        /// <summary>
        /// Adds zip entries to an appointment as file attachments. attachments is a ';'-separated
        /// list of entry names in file; each found entry is extracted to memory and attached under
        /// the name after its last '/'. Returns true if at least one was added. All errors are
        /// swallowed, so a null zip or bad entry gives false or a partial set.
        /// </summary>
        private static bool addcalendarattachment(ref Appointment app, string attachments, Ionic.Zip.ZipFile file)
        {
            bool return_val = false;
            try
            {
                Write_trace("Adding attachment addcalendarattachment");
                // split into different files
                string[] attachmentlist = attachments.Split(new char[] { ';' });

                // if the list is not null
                if (attachmentlist != null)
                {
                    // loop through the list
                    for (int count = 0; count < attachmentlist.Length; count++)
                    {
                        // if greater than 3
                        if (attachmentlist[count].Length > 3)
                        {
                            // get the file
                            ZipEntry entry = file[attachmentlist[count]];

                            // if file name is present
                            if (entry != null)
                            {
                                // create a memory stream
                                MemoryStream StreamForItem = new MemoryStream();
                                // extract the file
                                entry.Extract(StreamForItem);

                                // For "Cal-1/report.pdf", pos is 5, Substring gives "/report.pdf"
                                // and TrimStart leaves "report.pdf". An entry with no '/', or with
                                // '/' only at index 0, is extracted but never attached.
                                int pos = attachmentlist[count].LastIndexOf('/');
                                // if we get file seperator
                                if(pos > 0)
                                {
                                    try
                                    {
                                        // Get the File nmame
                                        string realname = attachmentlist[count].Substring(pos);
                                        // trim off other chars
                                        realname = realname.TrimStart(new Char[] { '/' });
                                        Write_trace("Adding attachment addcalendarattachment name" + realname);
                                        
                                        // adding file attachment
                                        app.Attachments.AddFileAttachment(realname, StreamForItem.ToArray());
                                        // Set on any single success, so true does not mean every
                                        // listed entry was attached.
                                        return_val = true;
                                    }
                                    catch(Exception e_ia)
                                    {

                                    }
                                   
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex_ia)
            {

            }
            // Callers can test this, though uploaditemappointment ignores it.
            return return_val;
        }
        /// <summary>
        /// Restores an .ics file as an appointment. attendeee_result is first parsed for Required,
        /// Optional and Attachment lines. The item is then bound or created, filled with the file
        /// as MIME content, given those attendees and attachments, and either saved to the folder
        /// or, for a new item flagged as deleted, saved to the Calendar and moved to Deleted Items.
        /// </summary>
        private static void uploaditemappointment(ref ExchangeService service, ref FolderId folder, string path, Ionic.Zip.ZipFile file, string zipfilename = "", string attendeee_result = "", bool deleteditems = false)
        {
            try
            {
                Write_trace("Entered in uploaditemappointment");

                Microsoft.Exchange.WebServices.Data.Appointment obj_calendar = null;
                string required = "";
                string optional = "";
                string attachments = "";
               

                // parse the attendee result
                try
                {
                    // if the attendde length is greater than 0 
                    if (attendeee_result.Length > 0)
                    {
                        // split by line
                        string[] result_split = System.Text.RegularExpressions.Regex.Split(attendeee_result, System.Environment.NewLine);
                        
                        // loop
                        if (result_split != null)
                        {
                            // Each offset equals its label length: "Required =" and "Optional ="
                            // are 10 characters and "Attachment =" is 12. So "Required =A;B;"
                            // yields "A;B;" when the label opens the line. A later line with the
                            // same label overwrites the earlier value.
                            for (int i = 0; i < result_split.Length; i++)
                            {
                                // if we have the required line
                                if (result_split[i].Contains("Required ="))
                                {
                                    // Store the required
                                    required = result_split[i].Substring(10);
                                }
                                if (result_split[i].Contains("Optional ="))
                                {
                                    // get the value
                                    optional = result_split[i].Substring(10);
                                }
                                if (result_split[i].Contains("Attachment ="))
                                {
                                    // Get the attachment
                                    attachments = result_split[i].Substring(12);
                                }
                            }
                        }
                    }
                }
                catch (Exception e_ival)
                {
                    
                }
                // Same Guid_restore lookup as the other handlers, keyed by the zip file name.
                string guidid = (string)Guid_restore[zipfilename];
                //If yes bind the guid created in temporary connection to production connection
                bool guidIdexist = false;

                //Check if guid is present in incoming hashtable
                if (guidid != null)
                {
                   
                    // A failed Bind is swallowed and guidIdexist stays false, so a new appointment
                    // is built below and saved as a new item.
                    try
                    {
                        //Get appointment by guid
                        obj_calendar = Microsoft.Exchange.WebServices.Data.Appointment.Bind(service, new ItemId(guidid));
                        guidIdexist = true;
                       
                    }
                    catch (Exception e_ian)
                    {
                    }
                }
                else
                {
                    // Just initialize nothing
                    obj_calendar = new Microsoft.Exchange.WebServices.Data.Appointment(service);
                }
                // if guid not exist
                if (!guidIdexist)
                {
                    // initialize with empty object
                    obj_calendar = new Microsoft.Exchange.WebServices.Data.Appointment(service);

                }
                // restore the content here
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // we create a byte[] assign file length and read it
                    byte[] data = new byte[fs.Length];
                    // Chunked read of the whole .ics file, as in the mail handlers; the bytes
                    // become UTF-8 labelled MIME content.
                    int br = (int)fs.Length;
                    int offset = 0;
                    // assign the file length
                    while (br > 0)
                    {
                        // Read the file
                        int bytes = fs.Read(data, offset, br);
                        // if read is 0 we break
                        if (bytes == 0)
                        {
                            break;
                        }
                        offset += bytes;
                        br -= bytes;
                    }

                    // set as UTF-8
                    obj_calendar.MimeContent = new Microsoft.Exchange.WebServices.Data.MimeContent("UTF-8", data);
                }

                // if required length is greater than 0
                if (required.Length > 0)
                {

                    try
                    {
                        // The ";" pattern has no regex metacharacters, so this is a plain split;
                        // the trailing ';' in "A;B;" yields an empty last part, which the check
                        // below skips.
                        string[] required_split = System.Text.RegularExpressions.Regex.Split(required, ";");
                        if (required_split != null)
                        {
                            for (int i = 0; i < required_split.Length; i++)
                            {
                                // add if srtings not null
                                if (required_split[i] != "")
                                {
                                    // Each part is added as an attendee address; on a bound
                                    // appointment these are added to whatever attendees it already
                                    // has.
                                    obj_calendar.RequiredAttendees.Add(required_split[i]);
                                }
                            }
                        }
                    }
                    catch (Exception e_ir)
                    {
                    }
                }

                // likewise for optional
                if (optional.Length > 0)
                {
                    try
                    {
                        string[] opt_split = System.Text.RegularExpressions.Regex.Split(optional, ";");
                        if (opt_split != null)
                        {
                            for (int i = 0; i < opt_split.Length; i++)
                            {
                                if (opt_split[i] != "")
                                {
                                    // Same handling as required attendees, added to the optional
                                    // list.
                                    obj_calendar.OptionalAttendees.Add(opt_split[i]);
                                }
                            }
                        }
                    }
                    catch (Exception e_ir)
                    {
                    }
                    
                }

                // if we have file attachement
                if (attachments.Length > 3)
                {
                    // Uses the same more-than-3-characters threshold as the per-entry check. With
                    // a null zip, as uploadmailitems_bac passes, addcalendarattachment catches the
                    // failure and nothing is attached.
                    try
                    {
                        // write to trace
                        Write_trace("Adding Attachments to calendar");
                        // add attachment
                        addcalendarattachment(ref obj_calendar, attachments, file);
                    }
                    catch (Exception exximp)
                    {
                    }
                }

                // if item not exist
                if (!guidIdexist)
                {
                    // deleted items are saved to the calendar and moved to deleted items; no
                    // invitation or cancellation goes to the attendees of a restored item
                    if (deleteditems)
                    {
                        try
                        {
                            // Only a new appointment takes this path: it is saved to the default
                            // Calendar, ignoring the folder argument, then deleted with
                            // MoveToDeletedItems, and the method returns without the normal save.
                            // A bound appointment with deleteditems set is saved normally below.
                            obj_calendar.Save(WellKnownFolderName.Calendar, SendInvitationsMode.SendToNone);
                            obj_calendar.Delete(DeleteMode.MoveToDeletedItems, SendCancellationsMode.SendToNone);
                        }
                        catch (Exception e_dm)
                        {
                            Write_trace("Error in deleted items move " + e_dm.ToString());
                        }
                        return;
                    }
                }
                // Save creates new appointments in folder without invitations; for a bound
                // appointment it throws and Update writes the changes, also sending nothing to
                // attendees.
                try
                {
                    // Save the Item 
                    obj_calendar.Save(folder, SendInvitationsMode.SendToNone);
                }
                catch (Exception e_nc)
                {
                    // if cant save we update it
                    try
                    {
                        obj_calendar.Update(ConflictResolutionMode.AutoResolve, SendInvitationsOrCancellationsMode.SendToNone);
                    }
                    catch (Exception eu)
                    {
                        Write_trace("Error in uploaditemappointment" + e_nc.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Write_trace("Error in uploaditemappointment " + ex.ToString());
            }
        }

        /// <summary>
        /// Older dispatcher with no zip and no deleted-items flag. It passes null as the zip file,
        /// so appointment attachments cannot be added, passes attendee_task as contactprop for
        /// contacts and as the extra text for tasks, and gives notes an empty string.
        /// </summary>
        public static void uploadmailitems_bac(ref ExchangeService obj_service, ref Folder folder, string destinationfile,string zipfile = "",string attendee_task = "")
        {
            try
            {
                Write_trace("Entered into uploadmailitems");
                // get the file extension
                string FI_extension;
                // get the folder id
                FolderId parentfolder_id = folder.Id;
                // GetExtension returns the last extension with its dot, and the == tests below are
                // case-sensitive, so "X.ICS" matches none of them and goes to uploaditemextramail.
                FI_extension = System.IO.Path.GetExtension(destinationfile);
                if (FI_extension == ".ics")
                {
                    uploaditemappointment(ref obj_service, ref parentfolder_id, destinationfile, null, zipfile, attendee_task);
                }
                else if (FI_extension == ".vcf")
                {
                    uploaditemcontact(ref obj_service, ref parentfolder_id, destinationfile, zipfile, attendee_task);
                }
                else if (FI_extension == ".task")
                {
                    uploaditemtask(ref obj_service, ref parentfolder_id, destinationfile, zipfile, attendee_task);
                }
                else if (FI_extension == ".eml")
                {
                    uploaditemmail(ref obj_service, ref folder, destinationfile, zipfile);
                }
                else if (FI_extension == ".note")
                {
                    uploaditemnote(ref obj_service, ref parentfolder_id, destinationfile, zipfile, "");
                }
                else if (FI_extension == ".meeting")
                {
                    uploaditemmeeting(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }
                else if (FI_extension == ".journal")
                {
                    uploaditemjournal(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }

                else if (FI_extension == ".taskrequest")
                {
                    uploaditemtaskrequest(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }

                else
                {
                    uploaditemextramail(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }
            }
            catch (Exception ex)
            {
                Write_trace("Error in uploadmailitems_bac " + ex.ToString());
            }
        }

        /// <summary>
        /// Main dispatcher. It passes the open zip file to the appointment handler for attachments,
        /// forwards deleteditems to the appointment, contact and task handlers, and skips "Cal-"
        /// files that match no known extension.
        /// </summary>
        public static void uploadmailitems(ref ExchangeService obj_service,ref Folder folder, string destinationfile,Ionic.Zip.ZipFile file, string zipfile = "", string attendee_task = "", bool deleteditems = false)
        {
            try
            {
                Write_trace("Entered into uploadmailitems");
                // get the file extension
                string FI_extension;
                // get the folder id
                FolderId parentfolder_id = folder.Id;
                FI_extension = System.IO.Path.GetExtension(destinationfile);
                // get the position for char \
                int pf = destinationfile.LastIndexOf("\\");
                // set as empty
                string storeattachmentname = "";
                //If file name is Cal-.ics then we use the file name list to identify attachments
                if (pf > 0)
                    storeattachmentname = destinationfile.Substring(pf);
                // storeattachmentname is the tail from the last backslash with the backslash kept:
                // "restore\Cal-3.pdf" gives "\Cal-3.pdf". With no backslash, or one only at index
                // 0, it stays "" and the file is never skipped.
                if (FI_extension == ".ics")
                {

                    uploaditemappointment(ref obj_service, ref parentfolder_id, destinationfile, file, zipfile, attendee_task, deleteditems);

                }
                else if (FI_extension == ".vcf")
                {
                    uploaditemcontact(ref obj_service, ref parentfolder_id, destinationfile, zipfile, attendee_task, deleteditems);
                }
                else if (FI_extension == ".task")
                {
                    uploaditemtask(ref obj_service, ref parentfolder_id, destinationfile, zipfile, attendee_task, deleteditems);
                }
                else if (FI_extension == ".eml")
                {
                    // The mail handler alone takes the bound Folder, so it can read DisplayName
                    // without another server call.
                    uploaditemmail(ref obj_service, ref folder, destinationfile, zipfile);
                }
                else if (FI_extension == ".note")
                {
                    // Unlike uploadmailitems_bac, the attendee_task text is passed to the note
                    // handler here.
                    uploaditemnote(ref obj_service, ref parentfolder_id, destinationfile, zipfile, attendee_task);
                }
                else if (FI_extension == ".meeting")
                {
                    uploaditemmeeting(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }
                else if (FI_extension == ".journal")
                {
                    uploaditemjournal(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }

                else if (FI_extension == ".taskrequest")
                {
                    uploaditemtaskrequest(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                }

                else
                {
                    // calendar attachment files are skipped
                    if (!storeattachmentname.Contains("Cal-"))
                    {
                        // The "Cal-" test applies only to files that match no known extension; a
                        // "Cal-" file ending in .ics still goes to the appointment handler.
                        // Skipped files are expected to be attached through addcalendarattachment
                        // from the zip instead.
                        uploaditemextramail(ref obj_service, ref parentfolder_id, destinationfile, zipfile);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler call that escapes it ends here, so the caller's
                // loop over files continues.
                Write_trace("Error in uploadmailitems " + ex.ToString());
            }

        }

        public void Get_attendeee(string zipfilepath)
        {
        }

    }
}
