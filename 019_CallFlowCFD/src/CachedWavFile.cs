/*
 * Records one cached audio file's path and last use time, which the cache manager stores as JSON
 * and uses for age and count pruning.
 */
namespace CallFlow.CFD;

class CachedWavFile {

    public CachedWavFile(string filePath, DateTime lastUsageDt) {
        FilePath = filePath;
        LastUsageDt = lastUsageDt;
    }

    public CachedWavFile(string filePath) {
        FilePath = filePath;
        LastUsageDt = DateTime.Now;
    }

    public CachedWavFile() {
        FilePath = "";
        LastUsageDt = DateTime.Now;
    }

    public void MarkUsage() { 
        LastUsageDt = DateTime.Now;
    }

    public string FilePath { get; set; }
    public DateTime LastUsageDt { get; set; }
}
