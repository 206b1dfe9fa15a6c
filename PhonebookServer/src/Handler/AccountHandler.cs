/*
 * Turns account requests into AccountModel calls, storing each password as the MD5 hash of its
 * UTF-8 bytes rather than as text. AddOrUpdateAccount looks the name up first and then takes the
 * insert or update path, and the lookup methods report a missing account as 0 or as a status 500
 * response.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using PhonebookServer.DataAPI;
using Newtonsoft.Json;
using PhonebookServer.Utils;
using PhonebookServer.Database;

namespace PhonebookServer.Handler
{
    public class AccountHandler
    {
        private AccountModel _accountModel = null;
        private MD5CryptoServiceProvider _md5 = null;

        public AccountHandler()
        {
            _accountModel = new AccountModel();
            _md5 = new MD5CryptoServiceProvider();
        }

        public bool AddAccount(string username, string password)
        {
            Account acnt = new Account();
            acnt.Username = username;
            acnt.Password = _md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            return _accountModel.AddAccount(acnt);
        }

        public bool UpdateAccount(string username, string password)
        {
            return _accountModel.UpdateAccount(username, _md5.ComputeHash(Encoding.UTF8.GetBytes(password)));
        }

        public Int32 GetUserId(string userName)
        {
            Account acnt = _accountModel.GetAccountByName(userName);
            if (acnt != null)
            {
                return acnt.Id;
            }
            else
                return 0;
        }

        public bool AddOrUpdateAccount(string userName, string password)
        {
            Account acnt = _accountModel.GetAccountByName(userName);
            if (acnt == null)
            {
                return AddAccount(userName, password);
            }
            else
            {
                return UpdateAccount(userName, password);
            }
        }

        public string GetAccountByName(string username)
        {
            PhonebookServer.DataAPI.NamedPipesInterface.CmdResponse cr = new PhonebookServer.DataAPI.NamedPipesInterface.CmdResponse();
            // Starts as 500 and only becomes 200 with data when the name is found, so a missing
            // account yields a 500 response with no RespData.
            cr.StatusCode = 500;

            Account acnt = _accountModel.GetAccountByName(username);
            if (acnt != null)
            {
                cr.StatusCode = 200;
                // The account is serialised to a JSON string and then embedded in the outer
                // serialised response, so RespData arrives as escaped JSON text.
                cr.RespData = JsonConvert.SerializeObject(acnt);
            }

            return JsonConvert.SerializeObject(cr);
        }
    }
}
