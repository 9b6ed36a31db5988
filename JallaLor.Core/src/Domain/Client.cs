/*
 * Customer account: email, preferred language, money balance and registration time, with the Id
 * from CoreObject.
 */
using System;

namespace JallaLor.Core.Domain
{
    public class Client : CoreObject
    {
        public string Email { get; set; }
        public Language Language { get; set; }
        public decimal Balance { get; set; }
        public DateTime RegistrationDate { get; set; }
    }
}
