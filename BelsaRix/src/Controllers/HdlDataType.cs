/*
 * Numbers the kinds of data handled from 0 to 3 in declaration order, so reordering the members
 * changes their numeric values.
 */
using System.Web;
using System.Web.Mvc;

using BelsaRix.Modules.Log;
using System.Web.SessionState;
using System.Web.Configuration;
using BelsaRix.Modules.FileIO;
using System.Security.Cryptography;
using BelsaRix.Config;

namespace BelsaRix.Controllers
{
	public enum HdlDataType
	{
		CARD_RELATE = 0,    // 门卡数据
		PROVISION,          // 拓展模块数据
		GEN_CARD,           // 普通卡（不包括管理卡）数据
		ADMIN_CARD,         // 管理卡数据
	}
}
