/*
 * Opens a typed MongoDB collection for an entity and applies index changes described in a JSON
 * config file until a collection is marked as done. MongoDbHandler gets the process-wide
 * MongoDbService, which makes sure the database service runs and owns one IndexesManager.
 * IndexesManager loads the index plan from App_Data/dbConf/indexes.txt and keeps per-collection
 * register entries in IndexesRegister.xml, writing the register back after each change. When a
 * collection's register entry is not yet marked, the handler creates the listed indexes, drops the
 * obsolete ones and then marks the entry, so later handlers for that collection skip the index
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Database.Setup;
using MiraLin.Entity;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using MiraLin.Utils;
using Newtonsoft.Json;
using System.IO;

namespace MiraLin.Data {
	/// <summary>
	/// One index definition; Keys holds the key field names in order, and the handler passes them
	/// in that order to CreateIndex.
	/// </summary>
	internal class IndexesEntity {
		public LinkedList<string> Keys { get; set; }
	}
	
	/// <summary>
	/// Index plan for one collection as read from the JSON config; GetIndexesByName ignores an
	/// entry whose IsDirty is true, and ObsoleteIndexes holds index names to drop.
	/// </summary>
	internal class CollIndexes {
		public string CollectionName { get; set; }
		public bool IsDirty { get; set; }
		public List<IndexesEntity> NewIndexes { get; set; }
		public List<string> ObsoleteIndexes { get; set; }
	}

	internal class IndexesList {
		public List<CollIndexes> Indexes { get; set; }
	}

	internal class IndexesManager {
		private const string INDEXES_CONFIG = "indexes.txt";     //应用程序目录下的文件名
		private const string INDEXES_REGISTER = "IndexesRegister.xml";

		private string _indexesConfigFile = null;				 //包括应用程序目录的绝对文件名
		private string _indexesRegFile = null;
		
		private IndexesList _indexesList = null;
		private IndexesRegisterList _indexesRegList = null;
		
		/// <summary>
		/// Takes the application root from the ASP.NET runtime and falls back to the AppDomain base
		/// directory when that throws; if both fail, the paths become relative to the working
		/// directory.
		/// </summary>
		public IndexesManager() {	
			//根据配置文件修改MongoDB的indexes
			string appDir = null;
			try {
				appDir = HttpRuntime.AppDomainAppPath.ToString();
			} catch(Exception) {
				try {
					appDir = AppDomain.CurrentDomain.BaseDirectory;
				} catch(Exception) { }
			}
			_indexesConfigFile = Path.Combine(appDir ?? "", "App_Data/dbConf/" + INDEXES_CONFIG);
			_indexesRegFile = Path.Combine(appDir ?? "", "App_Data/dbConf/" + INDEXES_REGISTER);
			_indexesRegList = IndexesRegisterList.Read(_indexesRegFile);

			ParseIndexes();	
		}

		/// <summary>
		/// A missing, blank or malformed indexes.txt leaves _indexesList null, so GetIndexesByName
		/// then returns null for every collection.
		/// </summary>
		private void ParseIndexes() {
			if(!File.Exists(_indexesConfigFile))
				return;

			lock(_indexesConfigFile) {
				StreamReader sr = null;
				try {
					sr = new StreamReader(_indexesConfigFile);
					string strIndexesConfig = sr.ReadToEnd();
					if(strIndexesConfig == null || strIndexesConfig.Trim().Length == 0)
						return;
					strIndexesConfig = strIndexesConfig.Trim();

					_indexesList = JsonConvert.DeserializeObject<IndexesList>(strIndexesConfig);
				} catch(Exception) {
				} finally {
					if(sr != null) {
						sr.Close();
						sr.Dispose();
						sr = null;
					}
				}
			}
		}

		/// <summary>
		/// 在应用程序运行过程中，索引会被修改，以保持数据的一致性
		/// 应用程序一旦重启，则不再管理索引问题
		/// </summary>
		/// <param name="collectionName"></param>
		/// <returns></returns>
		public bool CollectionBindedIndexes(string collectionName) {
			if(collectionName == null || collectionName.Trim().Length == 0)
				return true;

			// GetIndexesRegister adds and persists a new entry for an unknown name, so a non-blank
			// name always yields an entry and its IsRegistered decides the result.
			IndexesRegister reg = GetIndexesRegister(collectionName);
			if(reg != null)
				return reg.IsRegistered;

			return true;
		}

		#region 管理配置
		private void UpdateIndexes() {
			string strList = JsonConvert.SerializeObject(_indexesList);
			if(strList != null) {
				try {
					FileStream fs = new FileStream(_indexesConfigFile, FileMode.Create);
					byte[] btListData = System.Text.Encoding.UTF8.GetBytes(strList);
					fs.Write(btListData, 0, btListData.Length);
					fs.Flush();
					fs.Close();
				} catch(Exception) {
				}
			}
		}

		/// <summary>
		/// Returns the first non-dirty entry in config order whose CollectionName equals
		/// collectionName or is a prefix of it; e.g. an entry "Log" matches both "Log" and
		/// "LogArchive", so an earlier prefix entry wins over a later exact one.
		/// </summary>
		public CollIndexes GetIndexesByName(string collectionName) {
			if(_indexesList == null || _indexesList.Indexes == null || _indexesList.Indexes.Count == 0)
				return null;

			lock(_indexesConfigFile) {
				foreach(CollIndexes x in _indexesList.Indexes) {
					if(x.CollectionName == collectionName && x.IsDirty == false) {
						return x;
					}
					if(collectionName.StartsWith(x.CollectionName) && x.IsDirty == false) {
						return x;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Finds the entry with exactly this name, or creates one; every add happens under the list
		/// lock and is followed by a write of the register file.
		/// </summary>
		private IndexesRegister GetIndexesRegister(string collectionName) {
			if(collectionName == null || collectionName.Trim().Length == 0)
				return null;

			if(_indexesRegList == null)
				_indexesRegList = new IndexesRegisterList();

			if(_indexesRegList.Count == 0) {
				IndexesRegister reg = new IndexesRegister();
				reg.CollectionName = collectionName;
				lock(_indexesRegList) {
					_indexesRegList.Add(reg);
					UpdateIndexesRegister();
				}
				return reg;
			}

			IndexesRegister regCollIndexes = null;
			lock(_indexesRegList) {
				foreach(IndexesRegister reg in _indexesRegList) {
					if(reg.CollectionName == collectionName) {
						regCollIndexes = reg;
						break;
					}
				}

				if(regCollIndexes == null) {
					regCollIndexes = new IndexesRegister();
					regCollIndexes.CollectionName = collectionName;
					_indexesRegList.Add(regCollIndexes);
					UpdateIndexesRegister();
				}
			}
			return regCollIndexes;
		}

		/// <summary>
		/// C# locks are re-entrant, so calling this from inside the lock in GetIndexesRegister does
		/// not block.
		/// </summary>
		private void UpdateIndexesRegister() {
			lock(_indexesRegList) {
				_indexesRegList.Write(_indexesRegFile);
			}
		}

		/// <summary>
		/// IndexesList需要同步
		/// </summary>
		/// <param name="collIndexes"></param>
		public void SetIndexesDirty(CollIndexes collIndexes) {
			// Only IndexesRegister.IsRegistered is set; the CollIndexes entry and its IsDirty flag
			// stay unchanged. From then on, CollectionBindedIndexes returns true for the name.
			IndexesRegister reg = GetIndexesRegister(collIndexes.CollectionName);
			if(reg != null) {
				reg.IsRegistered = true;
				UpdateIndexesRegister();
			}
		}

		public void SetIndexesDirty(string collectionName) {
			IndexesRegister reg = GetIndexesRegister(collectionName);
			if(reg != null) {
				reg.IsRegistered = true;
				UpdateIndexesRegister();
			}
		}
		#endregion
	}

	internal class MongoDbService {
		private bool _mongodbIsRunning = false;
		private MongodbSetup _mongodbSetup = null;

		/// <summary>
		/// Only a true result is cached; while the service is down, each read checks again and may
		/// run setup again.
		/// </summary>
		public bool MongoDbIsRunning {
			get {
				if(!_mongodbIsRunning) {
					_mongodbIsRunning = CheckMongoDbIsRunning();
				}
				return _mongodbIsRunning;
			}
		}

		public IndexesManager IndexesMgr { get; private set; }

		public string MongoDbConnectionUrl {
			get {
				return _mongodbSetup.ConnectionUrl;
			}
		}

		#region Service Impl
		private MongoDbService() {
			_mongodbSetup = new MongodbSetup();
			IndexesMgr = new IndexesManager();
		}

		private static MongoDbService _service = null;
		public static MongoDbService GetInstance() {
			if(_service == null)
				_service = new MongoDbService();
			return _service;
		}

		/// <summary>
		/// Asks _mongodbSetup whether the service runs; if not, it calls Setup, asks once more and
		/// returns that second answer.
		/// </summary>
		private bool CheckMongoDbIsRunning() {
			//检查服务，如果服务没有启动，启动服务
			bool bMongoDbIsRunning = _mongodbSetup.ServiceInRunning();
			if(!bMongoDbIsRunning) {
				//进行服务安装
				_mongodbSetup.Setup();
				bMongoDbIsRunning = _mongodbSetup.ServiceInRunning();
			}
			return bMongoDbIsRunning;
		}
		#endregion
	}

	public class MongoDbHandler<T> where T : MongoEntity {
		const string DATABASE_NAME = "renvira";
		public MongoCollection<T> Collection { get; private set; }

		/// <summary>
		/// When the service is not running, no connection is made and Collection stays null.
		/// </summary>
		public MongoDbHandler(string collectionName) {
			//1）检查MongoDB服务是否在运行中，否则启动MongoDB服务
			MongoDbService service = MongoDbService.GetInstance();
			if(service.MongoDbIsRunning) {
				MongoServer server = MongoServer.Create(service.MongoDbConnectionUrl);
				MongoDatabase db = server.GetDatabase(DATABASE_NAME);

				Collection = db.GetCollection<T>(collectionName);

				//修改索引文件需要检查操作
				if(service.IndexesMgr.CollectionBindedIndexes(collectionName) == false) {
					CollIndexes ci = service.IndexesMgr.GetIndexesByName(collectionName);
					if(ci != null) {
						if(ci.NewIndexes != null && ci.NewIndexes.Count > 0) {
							foreach(IndexesEntity x in ci.NewIndexes) {
								try {
									// Exceptions are swallowed per index, so one failed create or
									// drop does not stop the rest.
									Collection.CreateIndex(x.Keys.ToArray<string>());
								} catch(Exception) {
								}
							}
						}
						if(ci.ObsoleteIndexes != null && ci.ObsoleteIndexes.Count > 0) {
							foreach(string x in ci.ObsoleteIndexes) {
								try {
									Collection.DropIndexByName(x);
								} catch(Exception) {
								}
							}
						}
						// Marking happens even if some creates or drops failed, so later handlers
						// do not retry those steps.
						service.IndexesMgr.SetIndexesDirty(collectionName);
					}
				}
			}
		}
	}
}
