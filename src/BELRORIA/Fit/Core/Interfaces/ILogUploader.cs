/*
 * Uploads saved log files, by default those up to seven days old.
 */
using System.Threading.Tasks;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ILogUploader
    {
        Task UploadSavedLogFiles(int maxDaysOld = 7);
    }
}
