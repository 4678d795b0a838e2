/*
 * Checks that a new UploadProcessor loads its queue files when constructed, keeping entries from
 * well-formed JSON and leaving the queue empty when its file is malformed.
 */
using System.IO;
using UploadService.Business;
using UploadService.Upload;
using Xunit;

// The queues and UploadingFiles are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UploadService.Tests
{
    public class QueueFileTests
    {
        [Fact]
        public void LoadsGoodQueueFileAndEmptyForBrokenOne()
        {
            // Removes leftover JSON files from the data folder before this test writes its own
            // queue files.
            Services.ClearData();
            File.WriteAllText(LogPaths.SuccessUrls, "[{\"GroupKey\":\"g\"}]");
            // Truncated JSON must give an empty queue instead of an exception.
            File.WriteAllText(LogPaths.FailedUrls, "[{broken");

            var processor = new UploadProcessor();

            Assert.Equal("g", Assert.Single(processor.ValidCollection).GroupKey);
            Assert.Empty(processor.InvalidCollection);
        }
    }
}
