/*
 * Meets the log uploader interface; uploading ignores its age limit and finishes immediately.
 */
namespace BELRORIA.Fit.Unity.Stubs
{
    using System.Threading.Tasks;

    using BELRORIA.Fit.Core.Interfaces;

    public class LogUploaderStub : ILogUploader
    {
        public async Task UploadSavedLogFiles(int maxDaysOld = 7)
        {
        }
    }
}
