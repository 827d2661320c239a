/*
 * Identity record with overloaded constructors that differ in how many fields they take. Each
 * constructor replaces a null or empty Name with the Id's decimal text, so Id 7 with Name "" gets
 * "7". A null or empty AccessHash becomes "0".
 */
using System;

namespace ChatTelegram
{
    public class IdPlus
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ExtId { get; set; }
        public string Username { get; set; }
        public string AccessHash { get; set; }
        public IdPlus()
        {
        }
        /// <summary>
        /// No access hash is passed here and the property is still null when checked, so AccessHash
        /// always ends up "0"; the other strings start empty.
        /// </summary>
        public IdPlus(long Id, String Name)
        {
            this.Id = Id;
            this.Name = String.IsNullOrEmpty(Name) ? Id.ToString() : Name;
            this.Type = "Unknown";
            this.Phone = "";
            this.Email = "";
            this.ExtId = "";
            this.Username = "";
            this.AccessHash = !String.IsNullOrEmpty(AccessHash) ? AccessHash : "0";
        }
        /// <summary>
        /// Type defaults to "Unknown" and Email to empty; Phone, ExtId and Username are stored as
        /// given, null included.
        /// </summary>
        public IdPlus(long Id, String Name, String Phone, String ExtId, String Username, String AccessHash)
        {
            this.Id = Id;
            this.Name = String.IsNullOrEmpty(Name) ? this.Id.ToString() : Name;
            this.Type = "Unknown";
            this.Phone = Phone;
            this.Email = "";
            this.ExtId = ExtId;
            this.Username = Username;
            this.AccessHash = !String.IsNullOrEmpty(AccessHash) ? AccessHash : "0";
        }
        public IdPlus(long Id, String Name, String Phone, String Email, String ExtId, String Username, String AccessHash)
        {
            this.Id = Id;
            this.Name = String.IsNullOrEmpty(Name) ? this.Id.ToString() : Name;
            this.Type = "Unknown";
            this.Phone = Phone;
            this.Email = Email;
            this.ExtId = ExtId;
            this.Username = Username;
            this.AccessHash = !String.IsNullOrEmpty(AccessHash) ? AccessHash : "0";
        } 
        /// <summary>
        /// This is the only overload that sets Type from its argument. Like the others, it stores
        /// null strings other than Name and AccessHash unchanged.
        /// </summary>
        public IdPlus(long Id, String Name, String Type, String Phone, String Email, String ExtId, String Username, String AccessHash)
        {
            this.Id = Id;
            this.Name = String.IsNullOrEmpty(Name) ? this.Id.ToString() : Name;
            this.Type = Type;
            this.Phone = Phone;
            this.Email = Email;
            this.ExtId = ExtId;
            this.Username = Username;
            this.AccessHash = !String.IsNullOrEmpty(AccessHash) ? AccessHash : "0";
        }
    }
}
