/*
 * Calls TransferData once on each of fourteen proxies, in a fixed order: location, address, AOD,
 * CardRel, AdminCard, GenCard, provisioning template, provision, user, and the download, alert,
 * general, Egs and trace logs. Every proxy is built with the account's IdString, so each transfer
 * is scoped to that one account. Nothing catches exceptions, so a failure in one proxy stops all
 * the proxies after it.
 */
namespace BelsaRix.Maintain.Repair
{
    public class DataTransfer
    {
        private MiraLin.Entity.Account.AccountEntity _account = null;
        /// <summary>
        /// The account is only stored here; it is first dereferenced in Transfer, so it must be
        /// non-null by then.
        /// </summary>
        public DataTransfer(MiraLin.Entity.Account.AccountEntity account)
        {
            _account = account;
        }

        public void Transfer()
        {
            // 区域
            MiraLin.Entity.Location.LocationProxy locationProxy = new MiraLin.Entity.Location.LocationProxy(_account.IdString);
            // Each proxy is used once and then dropped. Adding an entity type means adding another
            // proxy and a TransferData call with that entity as the generic argument.
            locationProxy.TransferData<MiraLin.Entity.Location.LocationEntity>();
            // 地址簿
            MiraLin.Entity.Location.AddressProxy addrProxy = new MiraLin.Entity.Location.AddressProxy(_account.IdString);
            addrProxy.TransferData<MiraLin.Entity.Location.AddressEntity>();
            MiraLin.Entity.Location.AODProxy aodProxy = new MiraLin.Entity.Location.AODProxy(_account.IdString);
            aodProxy.TransferData<MiraLin.Entity.Location.AODEntity>();
            // 卡片
            MiraLin.Entity.Card.CardRelProxy cardRelProxy = new MiraLin.Entity.Card.CardRelProxy(_account.IdString);
            cardRelProxy.TransferData<MiraLin.Entity.Card.CardRelEntity>();
            MiraLin.Entity.Card.AdminCardProxy adminCardProxy = new MiraLin.Entity.Card.AdminCardProxy(_account.IdString);
            adminCardProxy.TransferData<MiraLin.Entity.Card.AdminCardEntity>();
            MiraLin.Entity.Card.GenCardProxy genCardProxy = new MiraLin.Entity.Card.GenCardProxy(_account.IdString);
            genCardProxy.TransferData<MiraLin.Entity.Card.GenCardEntity>();
            // 配置
            MiraLin.Entity.Provision.ProvisionTempProxy provTempProxy = new MiraLin.Entity.Provision.ProvisionTempProxy(_account.IdString);
            provTempProxy.TransferData<MiraLin.Entity.Provision.ProvisionTempEntity>();
            MiraLin.Entity.Provision.ProvisionProxy provProxy = new MiraLin.Entity.Provision.ProvisionProxy(_account.IdString);
            provProxy.TransferData<MiraLin.Entity.Provision.ProvisionEntity>();
            // 用户
            MiraLin.Entity.User.UserProxy userProxy = new MiraLin.Entity.User.UserProxy(_account.IdString);
            userProxy.TransferData<MiraLin.Entity.User.UserEntity>();
            // 日志
            MiraLin.Entity.Log.DownloadLogProxy dlProxy = new MiraLin.Entity.Log.DownloadLogProxy(_account.IdString);
            dlProxy.TransferData<MiraLin.Entity.Log.DownloadLogEntity>();
            MiraLin.Entity.Log.AlertProxy alertProxy = new MiraLin.Entity.Log.AlertProxy(_account.IdString);
            alertProxy.TransferData<MiraLin.Entity.Log.AlertEntity>();
            MiraLin.Entity.Log.LogProxy logProxy = new MiraLin.Entity.Log.LogProxy(_account.IdString);
            // The general log moves after the alert log and before the Egs log. The later log
            // types run only if every earlier call returns without throwing.
            logProxy.TransferData<MiraLin.Entity.Log.LogEntity>();
            MiraLin.Entity.Log.EgsLogProxy egsLogProxy = new MiraLin.Entity.Log.EgsLogProxy(_account.IdString);
            egsLogProxy.TransferData<MiraLin.Entity.Log.EgsLogEntity>();
            MiraLin.Entity.Log.TraceLogProxy traceLogProxy = new MiraLin.Entity.Log.TraceLogProxy(_account.IdString);
            traceLogProxy.TransferData<MiraLin.Entity.Log.TraceLogEntity>();
        }
    }
}
