/*
 * Tests WelroRelSQL without the server fixture. It covers the CodeDecript and hex helpers, the
 * decryption of Parconex.DBF into server, user, password and database, the ADO and ODBC connection
 * strings built from them, and LerDBF with and without a filter.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DeOlhoNoImposto_dwl.Tests
{
    public class WelroRelSQLTests
    {
        private WelroRelSQL welroRelSQL = new WelroRelSQL();

        [Fact]
        public void CodeDecript_ChavePadraoEComCodigo()
        {
            Assert.Equal("KEY_PLCHK", welroRelSQL.CodeDecript(new byte[9]));
            Assert.Equal("NH\\bSOFN", welroRelSQL.CodeDecript(new byte[8], 13));
            Assert.Equal("NH\\", welroRelSQL.CodeDecript(new byte[4], 3, 1, 3));
            // ByteArrayToStringHex writes lowercase, while StringHexToByteArray accepts mixed
            // case.
            Assert.Equal("01abff", welroRelSQL.ByteArrayToStringHex(new byte[] { 0x01, 0xAB, 0xFF }));
            Assert.Equal(new byte[] { 0x01, 0xAB, 0xFF }, welroRelSQL.StringHexToByteArray("01ABff"));
        }

        [Fact]
        public void LerParconex_DecriptaAsConfiguracoesEMontaAsConexoes()
        {
            welroRelSQL.LerParconex(Application.StartupPath);

            Assert.Equal(new[] { "localhost", "welro", "Jet#Senha26", "jet" }, new[] { welroRelSQL.Servidor, welroRelSQL.Usuario, welroRelSQL.Senha, welroRelSQL.BaseDados });
            Assert.Equal("Data Source=localhost;Initial Catalog=jet;Integrated Security=False;User ID=welro;Password=Jet#Senha26", welroRelSQL.AdoStringConnection());
            Assert.Equal("Driver={SQL Server};Server=localhost;Uid=welro;Pwd=Jet#Senha26;DATABASE=jet;WSID=localhost", welroRelSQL.OdbcStringConnection());
            // A password containing ; or } is wrapped in braces with each } doubled, so the ODBC
            // parser does not cut the string there.
            welroRelSQL.Senha = "a;b}";
            Assert.Equal("Driver={SQL Server};Server=localhost;Uid=welro;Pwd={a;b}}};DATABASE=jet;WSID=localhost", welroRelSQL.OdbcStringConnection());
            // With Trusted set, both strings drop the user and password and ask for integrated
            // Windows authentication instead.
            welroRelSQL.Trusted = true;
            Assert.Equal("Data Source=localhost;Initial Catalog=jet;Integrated Security=True", welroRelSQL.AdoStringConnection());
            Assert.Equal("Driver={SQL Server};Server=localhost;Trusted_Connection=Yes;DATABASE=jet;WSID=localhost", welroRelSQL.OdbcStringConnection());
        }

        [Fact]
        public void LerParconex_SemODbf_MostraACausa()
        {
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);

            Exception erro = Record.Exception(() => welroRelSQL.LerParconex(pasta));
            Assert.NotNull(erro);
            // A missing DBF must make the call fail, but not with IndexOutOfRangeException, which
            // would hide that the file is absent.
            Assert.IsNotType<IndexOutOfRangeException>(erro);
        }

        [Fact]
        public void LerDBF_TodosOsCamposEFiltro()
        {
            string parconex = Application.StartupPath + "\\Parconex.DBF";

            DataTable todos = WelroRelSQL.LerDBF(parconex);
            Assert.Equal(new[] { "SERVER", "USER", "PASSWORD", "DATABASE" }, todos.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(1, todos.Rows.Count);
            // DATABASE holds encrypted bytes read as one character per byte, so the trimmed text
            // is turned back into bytes before CodeDecript.
            Assert.Equal("jet", welroRelSQL.CodeDecript(todos.Rows[0]["DATABASE"].ToString().Trim().Select(c => (byte)c).ToArray()));

            // The filter compares against the stored encrypted text itself; a value that no row
            // holds returns an empty table.
            Assert.Equal(1, WelroRelSQL.LerDBF(parconex, "where database = '" + todos.Rows[0]["DATABASE"].ToString().Trim() + "'").Rows.Count);
            Assert.Equal(0, WelroRelSQL.LerDBF(parconex, "where database = 'outra'").Rows.Count);

            // Só o nome: lê da pasta atual.
            Directory.SetCurrentDirectory(Application.StartupPath);
            Assert.Equal(1, WelroRelSQL.LerDBF("Parconex.DBF").Rows.Count);
        }
    }
}
