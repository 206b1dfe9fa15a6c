/*
 * Keeps a process-wide, in-memory list of Transaction objects behind a lazily created singleton
 * and exposes it to the signed-in user through a controller. AddTransaction stamps each item with
 * a TId built from the current timestamp plus the list size. Every read or change of the list
 * happens under one static lock. The controller returns the session user's transactions as JSON
 * and deletes one only when its UserId matches the session. A status request gets a single
 * event-stream write of the matching transaction.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// 事务集合
    /// </summary>
    public class TransactionCollection
    {
        /// <summary>
        /// The instance is shared by every request in the application domain; entries stay until
        /// they are deleted or the process ends.
        /// </summary>
        private static TransactionCollection _tranColl = null;
        /// <summary>
        /// One lock guards both singleton creation and all list access.
        /// </summary>
        private static readonly object _lock = new object();
        private List<Transaction> _transactionList = null;

        private TransactionCollection()
        {
            _transactionList = new List<Transaction>();
        }

        public static TransactionCollection GetInstance()
        {
            lock (_lock)
            {
                // Creating the instance inside the lock stops concurrent first calls from building
                // two instances.
                if (_tranColl == null) _tranColl = new TransactionCollection();
            }
            return _tranColl;
        }

        public void AddTransaction(Transaction tran)
        {
            if (tran == null) return;
            lock (_lock)
            {
                if (_transactionList == null)
                    _transactionList = new List<Transaction>();
                // The TId is the timestamp string followed by the current count: timestamp 1700
                // with 3 stored items gives "17003". Any TId already on the object is overwritten.
                tran.TId = Utils.TimeUtil.CurrentTimeStamp.ToString() + _transactionList.Count;
                _transactionList.Add(tran);
            }
        }

        public void DeleteTransaction(string tid)
        {
            if (tid == null || tid.Trim().Length == 0) return;
            lock (_lock)
            {
                if (_transactionList == null || _transactionList.Count == 0) return;

                // Only the first match is removed, and returning right away means the list is not
                // enumerated again after it has changed.
                foreach (Transaction ts in _transactionList)
                {
                    if (ts.TId == tid)
                    {
                        _transactionList.Remove(ts);
                        return;
                    }
                }
            }
        }

        public List<Transaction> GetTransactionByUserId(string userId)
        {
            if (userId == null || userId.Trim().Length == 0) return null;
            lock (_lock)
            {
                // Returns null when nothing is stored, but an empty list when items exist only for
                // other users.
                if (_transactionList == null || _transactionList.Count == 0) return null;

                List<Transaction> d = new List<Transaction>();
                foreach (Transaction ts in _transactionList)
                {
                    if (ts.UserId == userId) d.Add(ts);
                }
                // The returned list is new, but it holds the same Transaction objects, which
                // callers then read outside the lock.
                return d;
            }
        }

        public Transaction GetTransaction(string tid)
        {
            if (tid == null || tid.Trim().Length == 0) return null;
            lock (_lock)
            {
                if (_transactionList == null || _transactionList.Count == 0) return null;

                foreach (Transaction ts in _transactionList)
                {
                    if (ts.TId == tid) return ts;
                }
                return null;
            }
        }
    }
    
    [Initialize]
    [Url]
    [Login]
    public class TransactionController : Controller
    {
        public TransactionController() : base() { }

        [HttpPost]
        public void GetTransactions()
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            string userId = (string)Session["UserId"];
            List<Transaction> transList = TransactionCollection.GetInstance().GetTransactionByUserId(userId);
            if (transList == null || transList.Count == 0)
            {
                ajaxResponse.StatusCode = 500;
            }
            else
            {
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = new JavaScriptSerializer().Serialize(transList);
            }
            Response.Write(ajaxResponse.String2Json());
        }

        [HttpPost]
        public void DeleteTransaction(FormCollection formCol)
        {
            string tid = formCol["tid"];
            Transaction trans = TransactionCollection.GetInstance().GetTransaction(tid);
            // Only the owning user can delete a transaction; the reply is 200 whether or not
            // anything was removed.
            if (trans != null && trans.UserId == (string)Session["UserId"])
                TransactionCollection.GetInstance().DeleteTransaction(tid);

            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 200;
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 创建连接，事件发送数据到客户端，该数据格式必须为“键=值”形式
        /// </summary>
        [HttpGet]
        public void GetTransactionStatus()
        {
            // The tid is the query string with "Key=" removed, so "Key=17003" gives "17003".
            string message = Request.QueryString.ToString();
            string tid = message.Replace("Key=", "");

            Transaction trans = TransactionCollection.GetInstance().GetTransaction(tid);
            if (trans != null && trans.UserId == (string)Session["UserId"])
            {
                // Sets server-sent-event headers, then writes and flushes one serialized
                // transaction before the action returns, so each connection receives a single
                // snapshot.
                Response.ContentType = "text/event-stream";
                Response.CacheControl = "no-cache";
                Response.Write(new JavaScriptSerializer().Serialize(trans));
                Response.Flush();
            }
        }
    }
}
