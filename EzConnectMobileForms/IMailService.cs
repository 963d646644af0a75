/*
 * Declares emailing a file by name, with a bool result.
 */
namespace EzConnectMobileForms
{
    public interface IMailService
    {
        bool SendEmail(string filename);
    }
}
