/*
 * Plain user record, with DataContact adding Chk and Act. The full constructor turns access_hash
 * into a decimal string and builds name from the first and last names.
 */
using TL;

namespace ChatTelegram
{
    public class NbUser
    {
        public long id { get; set; }
        public string name { get; set; }
        public string username { get; set; }
        public string phone { get; set; }
       
        public string access_hash { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }

        public NbUser()
        {
        }

        public NbUser(long id, long access_hash ,string first_name, string last_name, string username,string phone)
        {
            this.id = id;
            this.access_hash = access_hash.ToString();
            this.first_name = first_name;
            this.last_name = last_name;
            this.username = username;
            this.phone = phone;
            // The names are joined with one space, so first name "Ann" with a null last name gives
            // "Ann " with a trailing space.
            name = first_name + " " + last_name;
        }

        public override string ToString()
        {
            return this.id.ToString();
        }
        /// <summary>
        /// Call this after changing first_name or last_name, since name is not recomputed on its
        /// own.
        /// </summary>
        public void SetName()
        {
            name = first_name + " " + last_name;
        }
    }
    public class DataContact:NbUser
    {
        public bool Chk { get; set; }
        public string Act { get; set; }
    }
}
