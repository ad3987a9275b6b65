/*
 * Tests the store for files attached to tax cases, reached through IOtterDataServer. Store writes
 * a row directly through the entity layer inside the server's context scope. The tests then check
 * lookup by tax case GUID and file name, counting, listing and deletion. They also check what a
 * case without any files returns.
 */
using System;
using System.IO;
using System.Text;
using Hmg.Core.Persistence;
using Lannetra.Components.Elster.OtterDataServer;
using Xunit;

namespace Elster.Tests
{
    public class OtterTests
    {
        /// <summary>Stores a reply file the way the transmission handler does.</summary>
        private static void Store(IOtterDataServer dataServer, Guid taxCase, string fileName, byte[] content)
        {
            // The server's entity context scope surrounds the accessor and the transaction, so the
            // new row is created through this server's context.
            using (new EntityContextScope(dataServer.GetEntityContextScope()))
            {
                var entity = new EntityAccessor<OtterfilesEntity>().New();
                using (var transactionScope = new EntityTransactionScope())
                {
                    entity.ColumnGuid = Guid.NewGuid().ToString();
                    entity.TaxCaseGuid = taxCase.ToString();
                    entity.FileNameWithExtension = fileName;
                    entity.FileAsBlob = content;
                    entity.DPReferenzId = "ref-1";
                    // Complete is called only after every column is set, inside the transaction
                    // scope.
                    transactionScope.Complete();
                }
            }
        }

        [Fact]
        public void FileStoredForATaxCaseIsReadCountedListedAndDeleted()
        {
            var dataPath = TestEnvironment.NewFolder("otter");
            var taxCase = Guid.NewGuid();
            var content = Encoding.UTF8.GetBytes("<Protokoll/>");
            using (var dataServer = OtterDataServerProvider.GetInitializedDataServer(dataPath))
            {
                Store(dataServer, taxCase, "ref-1.txt", content);
                // A file of another tax case raises the count to 2 and checks that the per-case
                // lookups ignore it.
                Store(dataServer, Guid.NewGuid(), "other.txt", new byte[] { 1 });

                Assert.Equal(content, dataServer.GetSingleOtterfileBlob(taxCase, "ref-1.txt"));
                var file = dataServer.GetSingleOtterfile(taxCase, "ref-1.txt");
                Assert.Equal(content, file.FileAsBlob);
                Assert.Equal("ref-1", file.DPReferenzId);
                Assert.True(dataServer.OtterfileForTaxCaseGuidExist(taxCase, "ref-1.txt"));
                Assert.Equal(2, dataServer.OtterfilesCount());
                // The list holds one pair of tax case GUID text and file name for each file of
                // that case.
                Assert.Equal(new[] { Tuple.Create(taxCase.ToString(), "ref-1.txt") }, dataServer.GetListOfOtterfilesOnlyFileNameWithExtension(taxCase));

                // After the delete the count drops to 1, because the other case's file remains.
                dataServer.DeleteSingleOtterfile(taxCase, "ref-1.txt");
                Assert.False(dataServer.OtterfileForTaxCaseGuidExist(taxCase, "ref-1.txt"));
                Assert.Equal(1, dataServer.OtterfilesCount());
            }
        }

        [Fact]
        public void TaxCaseWithNoFilesHasNoList()
        {
            var dataPath = TestEnvironment.NewFolder("otter");
            var taxCase = Guid.NewGuid();
            using (var dataServer = OtterDataServerProvider.GetInitializedDataServer(dataPath))
            {
                // With no files, the list, blob and entity lookups all return null rather than
                // empty values, deleting a missing file throws nothing, and the fresh folder
                // counts 0.
                Assert.Null(dataServer.GetListOfOtterfilesOnlyFileNameWithExtension(taxCase));
                Assert.Null(dataServer.GetSingleOtterfileBlob(taxCase, "ref-1.txt"));
                Assert.Null(dataServer.GetSingleOtterfile(taxCase, "ref-1.txt"));
                dataServer.DeleteSingleOtterfile(taxCase, "ref-1.txt");
                Assert.Equal(0, dataServer.OtterfilesCount());
            }
        }
    }
}
