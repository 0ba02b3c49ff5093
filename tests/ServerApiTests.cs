/*
 * Tests the static ServerApi helpers: MakeDataTable's conversion of a JSON body into a typed
 * DataTable, the building of request URIs and POST bodies from parallel name and value arrays, and
 * the results of requests that fail. Every parse test completes the shared Head header with its
 * own dataTable array.
 */
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace Melralia.China.Client.U2.Tests
{
    public class ServerApiTests
    {
        /// <summary>
        /// MakeDataTable reads a stream, so the text is wrapped as UTF-8 bytes in memory.
        /// </summary>
        static DataTable Parse(string json)
        {
            return ServerApi.MakeDataTable(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// Header naming three columns and their .NET types; each test appends the row array and
        /// the closing brace.
        /// </summary>
        const string Head = "{\"dataColumns\":[\"FILE_NAME\",\"SORT_SEQ\",\"FILE_SIZE\"],\"dataColumnType\":[\"System.String\",\"System.Int32\",\"System.Int64\"],\"dataTable\":";

        [Fact]
        public void MakeDataTableTypesTheColumnsAndLoadsAMisfitAsZero()
        {
            // Row b holds "x" for an Int32 and row c "big" for an Int64; both rows are expected to
            // load, with 0 and 0L in those cells.
            DataTable table = Parse(Head + "[{\"FILE_NAME\":\"a.dll\",\"SORT_SEQ\":2,\"FILE_SIZE\":10},{\"FILE_NAME\":\"b.dll\",\"SORT_SEQ\":\"x\",\"FILE_SIZE\":5},{\"FILE_NAME\":\"c.dll\",\"SORT_SEQ\":7,\"FILE_SIZE\":\"big\"}]}");

            Assert.Equal(typeof(string), table.Columns["FILE_NAME"].DataType);
            Assert.Equal(typeof(int), table.Columns["SORT_SEQ"].DataType);
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(new object[] { "a.dll", 2, 10L }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "b.dll", 0, 5L }, table.Rows[1].ItemArray);
            Assert.Equal(new object[] { "c.dll", 7, 0L }, table.Rows[2].ItemArray);
        }

        [Fact]
        public void MakeDataTableOfAnEmptyListGivesTheColumnsAndNoRows()
        {
            DataTable table = Parse(Head + "[]}");

            // With no rows the column names still come from the header.
            Assert.Equal(new[] { "FILE_NAME", "SORT_SEQ" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
            Assert.Empty(table.Rows);
        }

        [Fact]
        public void UrisAndFormsJoinTheModelsAndValues()
        {
            string[] models = { "systemName", "upgradeModule" }, values = { "U1", "Push" };
            // Names and values are paired by index, so systemName=U1&upgradeModule=Push; both GET
            // helpers give the full URI, GetPostUri only the body.
            string expected = "http://" + ServerApi.CertifyServerInfo + "/api/UpgradeList/?systemName=U1&upgradeModule=Push";

            Assert.Equal(expected, ServerApi.GetUriCertify("UpgradeList", models, values));
            Assert.Equal(expected, ServerApi.GetAsyncString("UpgradeList", models, values));
            Assert.Equal("systemName=U1&upgradeModule=Push", ServerApi.GetPostUri("UpgradeFileComplete", models, values));
        }

        [Fact]
        public void AFailedCallGivesNoStreamAndFalse()
        {
            // FreePort returns a port it has just closed, so the connection is refused; the next
            // URL reaches the server but names no controller; both are expected to give null.
            Assert.Null(ServerApi.GetStream("http://127.0.0.1:" + StandIns.FreePort() + "/api/UpgradeList/"));
            Assert.Null(ServerApi.GetStream("http://127.0.0.1:" + StandIns.HttpPort + "/api/NoSuchController/"));
            Assert.False(ServerApi.PostUri("NoSuchController", "a=1"));
        }
    }
}
