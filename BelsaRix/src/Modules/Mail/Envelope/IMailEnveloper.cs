using MiraLin.Entity.Log;

namespace BelsaRix.Modules.Mail.Envelope
{
	// 邮件装载者
	public interface IMailEnveloper
    {
        /*************************************************
        ' Function Name:GetMailSubject
        ' Description : 获取邮件标题.
        ' Parameter : 
        ' Return : 
        *************************************************/
        string GetMailSubject(AlertLevel level);

        // 获取邮件内容
        string GetMailBody();
    }
}
