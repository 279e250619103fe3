/*
 * Loads the phonebook from vCard files in a per-user folder. GetFolder makes sure the BSDNETI
 * folder under local application data exists. ReadContacts streams each *.vcf file into one native
 * buffer and cuts whole cards from its front with TakeCards as soon as their END:VCARD has
 * arrived. ParseCard turns each card's lines into a Contact with names, email, company, LUID,
 * typed phone numbers and a home or work address. The finished list replaces Contacts, and then
 * the log and phonebook events are raised.
 */
using NativeStrings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

#region ------------------- Phonebook read buffer ---------------------------
namespace BSDNETI
{
    /// <summary>
    /// The phonebook read buffer: 65,536 data bytes, then the Int32 count of bytes held.
    /// </summary>
    internal unsafe struct PhonebookBuffer
    {
        /// <summary>
        /// A fixed inline array, so the struct is 65,536 + 4 = 65,540 bytes, and sizeof gives the
        /// size to allocate.
        /// </summary>
        public fixed byte data[65536];
        public Int32 held;
    }
}
#endregion

#region ------------------- PB: reading the vCards ---------------------------
namespace BSDNETI
{
    public partial class PB
    {
        #region Phonebook folder
        private static string GetFolder()
        {
            string folder = null;
            try
            {
                // The Create option makes the special folder if it is missing; on any failure the
                // method returns null and the error is logged.
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), "BSDNETI");
                Directory.CreateDirectory(folder);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return folder;
        }
        #endregion

        #region Reading
        /// <summary>
        /// Reads every *.vcf in Folder through one buffer that never holds more than 65,535 bytes,
        /// taking each whole card from its front.
        /// </summary>
        private unsafe void ReadContacts()
        {
            List<Contact> contacts = new List<Contact>();
            // The buffer lives on the unmanaged heap, so the byte pointers into data stay valid
            // without pinning; it is freed in finally.
            PhonebookBuffer* buffer = (PhonebookBuffer*)Marshal.AllocHGlobal(sizeof(PhonebookBuffer));
            try
            {
                byte[] chunk = new byte[65535];
                int read;
                buffer->held = 0;
                foreach (string file in Directory.GetFiles(Folder, "*.vcf"))
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        // A read asks only for the room left: with 1,000 bytes held, it takes at
                        // most 64,535, so held never goes past 65,535.
                        while ((read = stream.Read(chunk, 0, 65535 - buffer->held)) > 0)
                        {
                            Marshal.Copy(chunk, 0, new IntPtr(buffer->data + buffer->held), read);
                            buffer->held += read;
                            // Cards are taken after every read, which frees room at the front for
                            // the next read.
                            TakeCards(buffer, contacts);
                        }
                    }
                    // A card left unfinished at the end of a file is dropped.
                    ConsumeBuffer(buffer, (uint)buffer->held);
                }
                // Contacts is replaced only after all files have been read; an exception leaves
                // the old list in place.
                Contacts = contacts.ToArray();
                if (PbLogEvent != null) PbLogEvent("Read " + Contacts.Length + " contacts from " + Folder);
                raise_PbEvent();
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            finally { Marshal.FreeHGlobal(new IntPtr(buffer)); }
        }

        private static unsafe void TakeCards(PhonebookBuffer* buffer, List<Contact> contacts)
        {
            int end;
            // Searches only the held bytes, and repeats until no END:VCARD is left.
            while ((end = new ReadOnlySpan<byte>(buffer->data, buffer->held).IndexOf("END:VCARD"u8)) >= 0)
            {
                ReadOnlySpan<byte> card = new ReadOnlySpan<byte>(buffer->data, end);
                // Bytes before BEGIN:VCARD are skipped, and a stretch with END:VCARD but no
                // BEGIN:VCARD gives no contact.
                int begin = card.IndexOf("BEGIN:VCARD"u8);
                if (begin >= 0) contacts.Add(ParseCard(Encoding.UTF8.GetString(card.Slice(begin))));
                // Consumes the card up to and including its 9-byte END:VCARD marker.
                ConsumeBuffer(buffer, (uint)(end + 9));
            }
        }

        private static Contact ParseCard(string card)
        {
            Contact contact = new Contact();
            contact.PhoneNumbers = new PhoneNumber();
            // Both CRLF and LF line ends are accepted, and empty lines are dropped; a line without
            // a colon is ignored below.
            foreach (string line in card.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                // The property name and its parameters are upper-cased, so "tel;cell" still
                // matches; the value keeps its case.
                string types = line.Substring(0, colon).ToUpperInvariant();
                string value = line.Substring(colon + 1);
                string[] parts = value.Split(';');
                // Only the name before the first ';' selects the case: "TEL;CELL" selects TEL, and
                // the parameters are then searched in types.
                switch (types.Split(';')[0])
                {
                    case "N":
                        contact.LastName = parts[0];
                        // N is family;given, so "Doe;Jane" gives LastName Doe and FirstName Jane.
                        if (parts.Length > 1) contact.FirstName = parts[1];
                        break;
                    case "EMAIL": contact.Email = value; break;
                    case "ORG": contact.Company = parts[0]; break;
                    case "X-IRMC-LUID": contact.LUID = value; break;
                    case "TEL":
                        // HOME beats WORK and WORK beats CELL on a line that carries several; a
                        // later TEL line of the same type overwrites an earlier one.
                        if (types.Contains("HOME")) contact.PhoneNumbers.Home = value;
                        else if (types.Contains("WORK")) contact.PhoneNumbers.Work = value;
                        else if (types.Contains("CELL")) contact.PhoneNumbers.Mobile = value;
                        else contact.PhoneNumbers.Other = value;
                        break;
                    case "ADR":
                        // post office box;extended address;street;city;region;postal code;country
                        Array.Resize(ref parts, Math.Max(parts.Length, 7));
                        Address address = new Address();
                        // Field 0, the post office box, is not kept.
                        address.Street2 = parts[1];
                        address.Street = parts[2];
                        address.City = parts[3];
                        address.State = parts[4];
                        address.Zip = parts[5];
                        address.Country = parts[6];
                        // An address carrying neither HOME nor WORK is dropped.
                        if (types.Contains("HOME")) contact.HomeAddr = address;
                        else if (types.Contains("WORK")) contact.BusAddr = address;
                        break;
                }
            }
            return contact;
        }
        #endregion
    }
}
#endregion
