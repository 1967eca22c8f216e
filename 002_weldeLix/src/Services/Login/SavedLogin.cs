/*
 * Base record of a stored login: the credentials CheckLogin compares against, plus the Date its
 * expiry window is measured from.
 */
using System;

namespace weldeLix.Services.Login
{
    public class SavedLogin
    {
        public string User { get; set; }
        public string Pass { get; set; }
        public DateTime Date { get; set; }
        
        public SavedLogin(string user,string pass,DateTime date)
        {
            User = user;
            Pass = pass;
            Date = date;
        }
    }
}
