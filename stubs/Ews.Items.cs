// Stand-in for the EWS Managed API client (Microsoft.Exchange.WebServices.Data): the items, their
// properties and property definitions, kept in the in-memory mailbox of Ews.Service.cs. Only the
// members the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Keeps Exchange items as plain in-memory objects. Save and Update first read any attachment
    /// files added by path, then pass the item to the service's Store or Replace. AsKind gives the
    /// mailbox a copy typed by its item class, with subject and calendar fields filled from its
    /// MIME content. Bind returns a copy of the stored item, so changes reach the mailbox only
    /// through Update. Occurrences of a recurring appointment are worked out from its start and a
    /// step counted in days, and the service makes their ids.
    /// </summary>
    public enum BasePropertySet { FirstClassProperties }
    public enum MapiPropertyType { Integer, String }
    public enum DefaultExtendedPropertySet { Address, Appointment }
    public enum Importance { Low, Normal, High }
    public enum Sensitivity { Normal }
    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
    public enum FileAsMapping { None, SurnameCommaGivenName }
    public enum PhoneNumberKey { AssistantPhone, BusinessFax, BusinessPhone, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone, MobilePhone, OtherFax, OtherTelephone, Pager, RadioPhone, Telex, TtyTddPhone }
    public enum ImAddressKey { ImAddress1, ImAddress2, ImAddress3 }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum PhysicalAddressKey { Business, Home }
    public enum SendInvitationsMode { SendToNone, SendToAllAndSaveCopy }
    public enum SendInvitationsOrCancellationsMode { SendToNone, SendToAllAndSaveCopy }
    public enum SendCancellationsMode { SendToNone, SendToAllAndSaveCopy }

    public abstract class PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        private readonly string name;
        internal PropertyDefinition(string name) { this.name = name; }
        public override string ToString() { return name; }
    }

    // Keyed by (property set or GUID, id or tag, MAPI type), so that two equal definitions made
    // apart find the same value.
    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        internal readonly string Key;
        public ExtendedPropertyDefinition(int tag, MapiPropertyType propertyType) { Key = "tag:" + tag + ":" + propertyType; }
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType propertyType) { Key = propertySet + ":" + id + ":" + propertyType; }
        public ExtendedPropertyDefinition(Guid propertySetId, int id, MapiPropertyType propertyType) { Key = propertySetId + ":" + id + ":" + propertyType; }
    }

    // Taken and not enforced: a bound item carries all it has.
    public class PropertySet
    {
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) { }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { }
        public void Add(PropertyDefinitionBase property) { }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments");
        public static readonly PropertyDefinition Importance = new PropertyDefinition("Importance");
        public static readonly PropertyDefinition IsReminderSet = new PropertyDefinition("IsReminderSet");
        public static readonly PropertyDefinition ReminderDueBy = new PropertyDefinition("ReminderDueBy");
        public static readonly PropertyDefinition LastModifiedName = new PropertyDefinition("LastModifiedName");
    }

    public static class TaskSchema
    {
        public static readonly PropertyDefinition StartDate = new PropertyDefinition("StartDate");
        public static readonly PropertyDefinition DueDate = new PropertyDefinition("DueDate");
        public static readonly PropertyDefinition Owner = new PropertyDefinition("Owner");
        public static readonly PropertyDefinition Mileage = new PropertyDefinition("Mileage");
        public static readonly PropertyDefinition TotalWork = new PropertyDefinition("TotalWork");
        public static readonly PropertyDefinition PercentComplete = new PropertyDefinition("PercentComplete");
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition AppointmentType = new PropertyDefinition("AppointmentType");
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start");
        public static readonly PropertyDefinition FirstOccurrence = new PropertyDefinition("FirstOccurrence");
        public static readonly PropertyDefinition LastOccurrence = new PropertyDefinition("LastOccurrence");
        public static readonly PropertyDefinition ModifiedOccurrences = new PropertyDefinition("ModifiedOccurrences");
        public static readonly PropertyDefinition DeletedOccurrences = new PropertyDefinition("DeletedOccurrences");
        public static readonly PropertyDefinition Recurrence = new PropertyDefinition("Recurrence");
        public static readonly PropertyDefinition RequiredAttendees = new PropertyDefinition("RequiredAttendees");
        public static readonly PropertyDefinition OptionalAttendees = new PropertyDefinition("OptionalAttendees");
    }

    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content) { CharacterSet = characterSet; Content = content; }
        public string CharacterSet { get; private set; }
        public byte[] Content { get; private set; }
    }

    public class MessageBody
    {
        internal string Text;
        public static implicit operator MessageBody(string text) { return new MessageBody { Text = text }; }
        public override string ToString() { return Text; }
    }

    public class EmailAddress
    {
        internal string Address;
        public static implicit operator EmailAddress(string address) { return new EmailAddress { Address = address }; }
        public override string ToString() { return Address; }
    }

    public class PhysicalAddressEntry
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryOrRegion { get; set; }
    }

    public class DictionaryProperty<TKey, TValue>
    {
        internal Dictionary<TKey, TValue> Entries = new Dictionary<TKey, TValue>();
        public TValue this[TKey key]
        {
            get { TValue value; Entries.TryGetValue(key, out value); return value; }
            set { Entries[key] = value; }
        }
    }

    public class StringList
    {
        internal List<string> Values = new List<string>();
        public int Count { get { return Values.Count; } }
        public string this[int index] { get { return Values[index]; } }
        public void Add(string value) { Values.Add(value); }
    }

    public class Attachment
    {
        public string Name { get; internal set; }
    }

    public class FileAttachment : Attachment
    {
        internal string FileName;
        public byte[] Content { get; internal set; }
        /// <summary>
        /// Empty in this stub, so the content stays whatever the attachment was given, unlike EWS,
        /// where Load fetches the attachment's content from the server.
        /// </summary>
        public void Load() { }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        internal List<Attachment> List = new List<Attachment>();
        public FileAttachment AddFileAttachment(string name, string fileName)
        {
            FileAttachment attachment = AddFileAttachment(name, (byte[])null);
            attachment.FileName = fileName;
            return attachment;
        }
        // A file added by its path is read when the item is saved, as the server takes it then.
        internal void ReadFiles()
        {
            foreach (FileAttachment attachment in List.OfType<FileAttachment>().Where(a => a.FileName != null))
            {
                attachment.Content = File.ReadAllBytes(attachment.FileName);
                attachment.FileName = null;
            }
        }
        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            FileAttachment attachment = new FileAttachment { Name = name, Content = content };
            List.Add(attachment);
            return attachment;
        }
        public IEnumerator<Attachment> GetEnumerator() { return List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Attendee
    {
        public string Address { get; internal set; }
    }

    public class AttendeeCollection
    {
        internal List<Attendee> List = new List<Attendee>();
        public int Count { get { return List.Count; } }
        public Attendee this[int index] { get { return List[index]; } }
        public Attendee Add(string smtpAddress)
        {
            Attendee attendee = new Attendee { Address = smtpAddress };
            List.Add(attendee);
            return attendee;
        }
    }

    public class OccurrenceInfo
    {
        public ItemId ItemId { get; internal set; }
        public DateTime Start { get; internal set; }
        internal DateTime End;
    }

    public class OccurrenceInfoCollection
    {
        public int Count { get { return 0; } }
    }

    public class DeletedOccurrenceInfoCollection
    {
        public int Count { get { return 0; } }
    }

    public class Recurrence
    {
        public DateTime StartDate { get; internal set; }
        public DateTime? EndDate { get; internal set; }
        public int? NumberOfOccurrences { get; internal set; }
        internal int IntervalDays;
    }

    public class CompleteName
    {
        public string YomiGivenName { get; internal set; }
        public string YomiSurname { get; internal set; }
    }

    public class Item
    {
        internal ExchangeService Service;
        internal Dictionary<string, object> Extended = new Dictionary<string, object>();
        private MimeContent mimeContent;

        internal Item(ExchangeService service, string itemClass) { Service = service; ItemClass = itemClass; Attachments = new AttachmentCollection(); }

        public ItemId Id { get; internal set; }
        public string ItemClass { get; set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public AttachmentCollection Attachments { get; private set; }
        public bool HasAttachments { get { return Attachments.List.Count > 0; } }
        public Importance Importance { get; set; }
        public bool IsReminderSet { get; set; }
        public DateTime ReminderDueBy { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public Sensitivity Sensitivity { get; set; }
        public string LastModifiedName { get; internal set; }
        public DateTime LastModifiedTime { get; internal set; }
        public string DisplayCc { get; internal set; }
        public string DisplayTo { get; internal set; }

        // What was set, or else a MIME form built from what the item holds.
        public MimeContent MimeContent
        {
            // Reading this never fails in this stub, unlike EWS, which throws
            // ServiceObjectPropertyException when a property was neither loaded nor set.
            get { return mimeContent ?? new MimeContent("UTF-8", BuildMime()); }
            set { mimeContent = value; }
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            Extended[extendedPropertyDefinition.Key] = value;
        }

        public bool TryGetProperty(PropertyDefinitionBase propertyDefinition, out object value)
        {
            value = null;
            ExtendedPropertyDefinition extended = propertyDefinition as ExtendedPropertyDefinition;
            // Only extended properties are found in this stub: a schema definition such as
            // ItemSchema.Subject gives false, unlike EWS, where a loaded first-class property is
            // returned as well.
            return extended != null && Extended.TryGetValue(extended.Key, out value);
        }

        internal string ExtendedString(DefaultExtendedPropertySet propertySet, int id)
        {
            object value;
            TryGetProperty(new ExtendedPropertyDefinition(propertySet, id, MapiPropertyType.String), out value);
            return value as string;
        }

        public void Save(FolderId parentFolderId)
        {
            if (Id != null)
                throw new InvalidOperationException("This operation can't be performed because this service object already has an ID. To update this service object, use the Update() method instead.");
            Attachments.ReadFiles();
            Service.Store(this, parentFolderId);
        }

        /// <summary>
        /// The conflict mode is ignored in this stub and the stored item is replaced whole, unlike
        /// EWS, where the mode decides what happens to changes made on the server since the item
        /// was bound.
        /// </summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            if (Id == null)
                throw new InvalidOperationException("This operation can't be performed because this service object doesn't have an Id.");
            Attachments.ReadFiles();
            Service.Replace(this);
        }

        public void Delete(DeleteMode deleteMode)
        {
            // Every delete mode moves the item to Deleted Items in this stub, unlike EWS, where
            // HardDelete removes the item outright and SoftDelete deletes it without passing it
            // through Deleted Items.
            Service.Move(Id, WellKnownFolderName.DeletedItems);
        }

        internal Item Copy()
        {
            Item copy = (Item)MemberwiseClone();
            copy.Extended = new Dictionary<string, object>(Extended);
            copy.Attachments = new AttachmentCollection { List = new List<Attachment>(Attachments.List) };
            CopyCollections(copy);
            return copy;
        }

        protected virtual void CopyCollections(Item copy) { }

        // The copy that the mailbox keeps: what its MIME tells, as the kind its class names.
        internal static Item AsKind(Item item)
        {
            Item stored = item.Copy();
            string itemClass = (stored.ItemClass ?? "").ToLower();
            Type kind = itemClass.StartsWith("ipm.appointment") ? typeof(Appointment)
                : itemClass.StartsWith("ipm.contact") ? typeof(Contact)
                : (itemClass == "ipm.task" || itemClass.StartsWith("ipm.task.")) ? typeof(Task)
                : typeof(EmailMessage);
            if (stored.GetType() != kind)
            {
                Item converted = (Item)Activator.CreateInstance(kind, stored.Service);
                foreach (FieldInfo field in typeof(Item).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(converted, field.GetValue(stored));
                stored = converted;
            }
            if (stored.mimeContent != null)
                stored.ReadMime(Encoding.UTF8.GetString(stored.mimeContent.Content));
            stored.Complete();
            return stored;
        }

        private void ReadMime(string text)
        {
            string trimmed = text.TrimStart();
            if (trimmed.StartsWith("BEGIN:VCALENDAR") || trimmed.StartsWith("BEGIN:VCARD"))
            {
                Dictionary<string, string> lines = ReadLines(text);
                string summary;
                if (Subject == null && (lines.TryGetValue("SUMMARY", out summary) || lines.TryGetValue("FN", out summary)))
                    Subject = summary;
                ReadCalendar(lines);
            }
            else if (Subject == null)
                Subject = MimeMessage.Load(new MemoryStream(mimeContent.Content)).Subject;
        }

        // The first value of each property of an iCalendar or vCard text, its parameters left out.
        private static Dictionary<string, string> ReadLines(string text)
        {
            Dictionary<string, string> lines = new Dictionary<string, string>();
            foreach (string line in text.Replace("\r\n ", "").Replace("\r\n\t", "").Replace("\n ", "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Split(';')[0].Trim().ToUpper();
                if (!lines.ContainsKey(name))
                    lines[name] = line.Substring(colon + 1).TrimEnd('\r');
            }
            return lines;
        }

        internal virtual void ReadCalendar(Dictionary<string, string> lines) { }

        // Fills in what the mailbox derives when the item is stored.
        internal virtual void Complete() { }

        internal virtual byte[] BuildMime()
        {
            BodyBuilder builder = new BodyBuilder { TextBody = Body == null ? "" : Body.Text };
            foreach (FileAttachment attachment in Attachments.List.OfType<FileAttachment>())
                builder.Attachments.Add(attachment.Name, attachment.Content);
            MimeMessage message = new MimeMessage { Subject = Subject ?? "", Body = builder.ToMessageBody() };
            MemoryStream stream = new MemoryStream();
            message.WriteTo(stream);
            return stream.ToArray();
        }

        internal static T Bind<T>(ExchangeService service, ItemId id) where T : Item
        {
            Item stored = service.StoredItem(id);
            if (stored == null)
                throw new ServiceResponseException("The specified object was not found in the store.");
            if (!(stored is T))
                throw new ServiceResponseException("The item is not of the type " + typeof(T).Name + ".");
            return (T)stored.Copy();
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service, "IPM.Note") { }
        public static EmailMessage Bind(ExchangeService service, ItemId id) { return Bind<EmailMessage>(service, id); }
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet) { return Bind<EmailMessage>(service, id); }
    }

    public class Task : Item
    {
        public Task(ExchangeService service) : base(service, "IPM.Task") { Companies = new StringList(); }
        public static Task Bind(ExchangeService service, ItemId id) { return Bind<Task>(service, id); }
        public static Task Bind(ExchangeService service, ItemId id, PropertySet propertySet) { return Bind<Task>(service, id); }

        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? CompleteDate { get; set; }
        public int? TotalWork { get; set; }
        public int? ActualWork { get; set; }
        public double? PercentComplete { get; set; }
        public string Owner { get; internal set; }
        public bool IsTeamTask { get; internal set; }
        public string BillingInformation { get; set; }
        public string Mileage { get; set; }
        public TaskStatus Status { get; set; }
        public StringList Companies { get; private set; }
        public Recurrence Recurrence { get; internal set; }

        protected override void CopyCollections(Item copy)
        {
            ((Task)copy).Companies = new StringList { Values = new List<string>(Companies.Values) };
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service, "IPM.Appointment")
        {
            RequiredAttendees = new AttendeeCollection();
            OptionalAttendees = new AttendeeCollection();
        }

        public DateTime Start { get; set; }
        internal DateTime End;
        public AppointmentType AppointmentType { get; internal set; }
        public AttendeeCollection RequiredAttendees { get; private set; }
        public AttendeeCollection OptionalAttendees { get; private set; }
        public OccurrenceInfoCollection ModifiedOccurrences { get { return null; } }
        public DeletedOccurrenceInfoCollection DeletedOccurrences { get { return null; } }
        internal Recurrence Recurrence;

        public OccurrenceInfo FirstOccurrence { get { return Occurrence(1); } }
        public OccurrenceInfo LastOccurrence { get { return Occurrence(OccurrenceCount()); } }

        public static Appointment Bind(ExchangeService service, ItemId id) { return Bind(service, id, null); }

        // Saving a meeting tells its attendees unless told not to, as do updating and deleting it
        // with a mode that sends; the message sent is kept in Sent Items.
        public new void Save(FolderId parentFolderId) { Save(parentFolderId, SendInvitationsMode.SendToAllAndSaveCopy); }
        public void Save(FolderId parentFolderId, SendInvitationsMode mode) { base.Save(parentFolderId); Send(mode != SendInvitationsMode.SendToNone, "IPM.Schedule.Meeting.Request"); }
        public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode mode)
        {
            base.Update(conflictResolutionMode);
            Send(mode != SendInvitationsOrCancellationsMode.SendToNone, "IPM.Schedule.Meeting.Request");
        }
        public void Delete(DeleteMode deleteMode, SendCancellationsMode mode) { base.Delete(deleteMode); Send(mode != SendCancellationsMode.SendToNone, "IPM.Schedule.Meeting.Canceled"); }

        private void Send(bool send, string itemClass)
        {
            if (send && RequiredAttendees.Count + OptionalAttendees.Count > 0)
                new EmailMessage(Service) { Subject = Subject, ItemClass = itemClass }.Save(WellKnownFolderName.SentItems);
        }

        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            string masterId;
            int index;
            if (service.IsOccurrence(id, out masterId, out index))
                return BindToOccurrence(service, new ItemId(masterId), index, propertySet);
            return Bind<Appointment>(service, id);
        }

        public static Appointment BindToOccurrence(ExchangeService service, ItemId recurringMasterId, int occurrenceIndex, PropertySet propertySet)
        {
            Appointment master = Bind<Appointment>(service, recurringMasterId);
            OccurrenceInfo info = master.Occurrence(occurrenceIndex);
            if (info == null)
                throw new ServiceResponseException("Occurrence index is out of recurrence range.");
            Appointment occurrence = (Appointment)master.Copy();
            occurrence.Id = info.ItemId;
            occurrence.Start = info.Start;
            occurrence.End = info.End;
            occurrence.AppointmentType = AppointmentType.Occurrence;
            occurrence.Recurrence = null;
            return occurrence;
        }

        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId occurrenceId, PropertySet propertySet)
        {
            string masterId;
            int index;
            if (!service.IsOccurrence(occurrenceId, out masterId, out index))
                throw new ServiceResponseException("The item is not an occurrence of a recurring series.");
            return Bind<Appointment>(service, new ItemId(masterId));
        }

        // The number of occurrences of the series; 0 when it is not one or has no end.
        private int OccurrenceCount()
        {
            if (Recurrence == null)
                return 0;
            if (Recurrence.NumberOfOccurrences.HasValue)
                return Recurrence.NumberOfOccurrences.Value;
            if (Recurrence.EndDate.HasValue)
                return (int)((Recurrence.EndDate.Value - Start).TotalDays / Recurrence.IntervalDays) + 1;
            return 0;
        }

        private OccurrenceInfo Occurrence(int index)
        {
            if (index < 1 || index > OccurrenceCount() || Id == null)
                return null;
            TimeSpan shift = TimeSpan.FromDays((index - 1) * Recurrence.IntervalDays);
            return new OccurrenceInfo { ItemId = new ItemId(Service.OccurrenceId(Id.UniqueId, index)), Start = Start + shift, End = End + shift };
        }

        internal override void ReadCalendar(Dictionary<string, string> lines)
        {
            string value;
            if (lines.TryGetValue("DTSTART", out value))
                Start = ParseDate(value);
            if (lines.TryGetValue("DTEND", out value))
                End = ParseDate(value);
            Recurrence = null;
            AppointmentType = AppointmentType.Single;
            if (!lines.TryGetValue("RRULE", out value))
                return;
            Dictionary<string, string> rule = value.Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].ToUpper(), p => p[1]);
            string part;
            int interval = rule.TryGetValue("INTERVAL", out part) ? Convert.ToInt32(part) : 1;
            Recurrence = new Recurrence { StartDate = Start.Date, IntervalDays = rule["FREQ"].ToUpper() == "WEEKLY" ? 7 * interval : interval };
            if (rule.TryGetValue("COUNT", out part))
                Recurrence.NumberOfOccurrences = Convert.ToInt32(part);
            if (rule.TryGetValue("UNTIL", out part))
                Recurrence.EndDate = ParseDate(part);
            AppointmentType = AppointmentType.RecurringMaster;
        }

        private static DateTime ParseDate(string value)
        {
            bool utc = value.EndsWith("Z");
            value = value.TrimEnd('Z');
            DateTime date = DateTime.ParseExact(value, value.Length > 8 ? "yyyyMMdd'T'HHmmss" : "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            return utc ? DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime() : date;
        }

        protected override void CopyCollections(Item copy)
        {
            Appointment appointment = (Appointment)copy;
            appointment.RequiredAttendees = new AttendeeCollection { List = new List<Attendee>(RequiredAttendees.List) };
            appointment.OptionalAttendees = new AttendeeCollection { List = new List<Attendee>(OptionalAttendees.List) };
        }
    }

    public class Contact : Item
    {
        public Contact(ExchangeService service) : base(service, "IPM.Contact")
        {
            PhoneNumbers = new DictionaryProperty<PhoneNumberKey, string>();
            ImAddresses = new DictionaryProperty<ImAddressKey, string>();
            EmailAddresses = new DictionaryProperty<EmailAddressKey, EmailAddress>();
            PhysicalAddresses = new DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry>();
        }

        public static Contact Bind(ExchangeService service, ItemId id) { return Bind<Contact>(service, id); }
        public static Contact Bind(ExchangeService service, ItemId id, PropertySet propertySet) { return Bind<Contact>(service, id); }

        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string Generation { get; set; }
        public string NickName { get; set; }
        public string SpouseName { get; set; }
        public string JobTitle { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string Manager { get; set; }
        public string AssistantName { get; set; }
        public FileAsMapping FileAsMapping { get; set; }
        public DateTime? Birthday { get; set; }
        public DateTime? WeddingAnniversary { get; set; }
        public DictionaryProperty<PhoneNumberKey, string> PhoneNumbers { get; private set; }
        public DictionaryProperty<ImAddressKey, string> ImAddresses { get; private set; }
        public DictionaryProperty<EmailAddressKey, EmailAddress> EmailAddresses { get; private set; }
        public DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry> PhysicalAddresses { get; private set; }

        // The yomi names come from PidLidYomiFirstName and PidLidYomiLastName.
        public CompleteName CompleteName
        {
            get { return new CompleteName { YomiGivenName = ExtendedString(DefaultExtendedPropertySet.Address, 0x802C), YomiSurname = ExtendedString(DefaultExtendedPropertySet.Address, 0x802D) }; }
        }

        // A contact with no subject is filed under its name.
        internal override void Complete()
        {
            if (Subject == null)
                Subject = FileAsMapping == FileAsMapping.SurnameCommaGivenName ? Surname + ", " + GivenName : DisplayName;
        }

        private static readonly Dictionary<PhoneNumberKey, string> TelTypes = new Dictionary<PhoneNumberKey, string>
        {
            { PhoneNumberKey.BusinessPhone, "WORK" }, { PhoneNumberKey.HomePhone, "HOME" }, { PhoneNumberKey.MobilePhone, "CELL" },
            { PhoneNumberKey.BusinessFax, "WORK,FAX" }, { PhoneNumberKey.HomeFax, "HOME,FAX" }, { PhoneNumberKey.OtherFax, "FAX" },
            { PhoneNumberKey.CarPhone, "CAR" }, { PhoneNumberKey.Pager, "PAGER" }, { PhoneNumberKey.OtherTelephone, "VOICE" },
        };

        // A vCard 3.0 of the contact's names, e-mail addresses, phones, company and title.
        internal override byte[] BuildMime()
        {
            StringBuilder card = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
            card.Append("N:" + Surname + ";" + GivenName + ";" + MiddleName + ";;" + Generation + "\r\n");
            card.Append("FN:" + (DisplayName ?? (GivenName + " " + Surname).Trim()) + "\r\n");
            foreach (EmailAddress address in EmailAddresses.Entries.Values.Where(a => a != null && !string.IsNullOrEmpty(a.Address)))
                card.Append("EMAIL;TYPE=INTERNET:" + address.Address + "\r\n");
            foreach (KeyValuePair<PhoneNumberKey, string> phone in PhoneNumbers.Entries.Where(p => !string.IsNullOrEmpty(p.Value) && TelTypes.ContainsKey(p.Key)))
                card.Append("TEL;TYPE=" + TelTypes[phone.Key] + ":" + phone.Value + "\r\n");
            if (!string.IsNullOrEmpty(CompanyName) || !string.IsNullOrEmpty(Department))
                card.Append("ORG:" + CompanyName + ";" + Department + "\r\n");
            if (!string.IsNullOrEmpty(JobTitle))
                card.Append("TITLE:" + JobTitle + "\r\n");
            card.Append("END:VCARD\r\n");
            return Encoding.UTF8.GetBytes(card.ToString());
        }

        protected override void CopyCollections(Item copy)
        {
            Contact contact = (Contact)copy;
            contact.PhoneNumbers = new DictionaryProperty<PhoneNumberKey, string> { Entries = new Dictionary<PhoneNumberKey, string>(PhoneNumbers.Entries) };
            contact.ImAddresses = new DictionaryProperty<ImAddressKey, string> { Entries = new Dictionary<ImAddressKey, string>(ImAddresses.Entries) };
            contact.EmailAddresses = new DictionaryProperty<EmailAddressKey, EmailAddress> { Entries = new Dictionary<EmailAddressKey, EmailAddress>(EmailAddresses.Entries) };
            contact.PhysicalAddresses = new DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry> { Entries = new Dictionary<PhysicalAddressKey, PhysicalAddressEntry>(PhysicalAddresses.Entries) };
        }
    }
}
