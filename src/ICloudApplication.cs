/*
 * Declares the two company-file factory methods that CloudApplication implements.
 */
namespace VALNEVIK.Huxley.CloudContext
{
    public interface ICloudApplication
    {
        CloudCompanyFile GetCompanyFile(string username);
        CloudCompanyFile GetCompanyFileWithInMemorySession(string username, int userId, System.DateTime created, System.DateTime lastAccessed);
    }
}
