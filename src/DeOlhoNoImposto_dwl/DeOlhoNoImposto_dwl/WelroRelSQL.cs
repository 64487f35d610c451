/*
 * Loads SQL Server connection settings from a Parconex.DBF table and turns them into ADO.NET or
 * ODBC connection strings. LerParconex reads the first row through LerDBF, which uses the VFPOLEDB
 * provider. It parses each hex-text field into bytes with StringHexToByteArray and XOR-decodes
 * them with CodeDecript into Servidor, Usuario, Senha and BaseDados. AdoStringConnection and
 * OdbcStringConnection call LerParconex from the default folder only when Senha is blank and
 * Trusted is false; otherwise they use the properties as already set. TestarConexão opens a
 * connection and keeps any SqlException message.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text;

namespace DeOlhoNoImposto_dwl
{
    public class WelroRelSQL
    {
        public string Servidor { get; set; }
        public string BaseDados { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string EdmxFileName { get; set; }
        /// <summary>
        /// When true, both connection strings use integrated Windows security and never trigger
        /// LerParconex.
        /// </summary>
        public bool Trusted = false;
        // Caso queira gravar alguma mensagem do SQL do TestarConexão()
        public string TestarConexão_MensagemErro = "";

        public WelroRelSQL()
        { 
            
        }

        public WelroRelSQL(string edmxFileName)
        { 
            EdmxFileName = edmxFileName;
        }

        /// <summary>
        /// The default folder is relative to the current directory and a trailing backslash is
        /// added when missing; only the first row is used, and an empty table throws.
        /// </summary>
        public void LerParconex(string diretorio = @"..\comum\")
        {
            if (!diretorio.EndsWith("\\")) diretorio += "\\";

            string fileName = diretorio + "Parconex.DBF";

            // Four trimmed fields are selected with no filter, and each arrives as hex text that
            // the next lines parse.
            DataTable parconex = LerDBF(fileName, "strconv(ALLTRIM(substr(server, 1, 100)), 15) as servidor, strconv(ALLTRIM(substr(user, 1, 50)), 15) as usuario, strconv(ALLTRIM(substr(password, 1, 50)), 15) as senha, strconv(ALLTRIM(substr(database, 1, 50)), 15) as base", "");

            // Each field goes hex text to bytes, then through the eight-character-key XOR
            // overload.
            Servidor = CodeDecript(StringHexToByteArray(parconex.Rows[0][0].ToString().Trim()));
            Usuario = CodeDecript(StringHexToByteArray(parconex.Rows[0][1].ToString().Trim()));
            Senha = CodeDecript(StringHexToByteArray(parconex.Rows[0][2].ToString().Trim()));
            BaseDados = CodeDecript(StringHexToByteArray(parconex.Rows[0][3].ToString().Trim()));
        }

        /// <summary>
        /// Example result: Data Source=srv;Initial Catalog=db;Integrated Security=False;User
        /// ID=u;Password=p.
        /// </summary>
        public string AdoStringConnection()
        {
            // Reloads from the default ..\comum\ folder, not from any folder a caller used before.
            if (string.IsNullOrWhiteSpace(Senha) && !Trusted) LerParconex();

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            
            builder.DataSource = Servidor;
            builder.InitialCatalog = BaseDados;

            if (Trusted)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = Usuario;
                builder.Password = Senha;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds an ODBC string for the SQL Server driver, with the database and workstation ID
        /// set after the credentials.
        /// </summary>
        public string OdbcStringConnection()
        {
            if (string.IsNullOrWhiteSpace(Senha) && !Trusted) LerParconex();

            OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder();

            builder.Driver = "SQL Server";
            builder["Server"] = Servidor;

            if (Trusted)
            {
                builder["Trusted_Connection"] = "Yes";
            }
            else
            {
                builder["Uid"] = Usuario;
                builder["Pwd"] = Senha;
            }

            builder["DATABASE"] = BaseDados;
            // The workstation ID is set to the server name.
            builder["WSID"] = Servidor;

            return builder.ToString();
        }

        /// <summary>
        /// Only SqlException is caught; other exceptions, such as a malformed connection string,
        /// propagate to the caller.
        /// </summary>
        public bool TestarConexão()
        {
            TestarConexão_MensagemErro = "";
            using (SqlConnection con = new SqlConnection(AdoStringConnection()))
            { 
                try
                {
                    con.Open();

                    return true;
                }
                catch (SqlException e)
                {
                    TestarConexão_MensagemErro = e.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Overload that selects every column.
        /// </summary>
        public static DataTable LerDBF(string FileName, string filtro = "")
        {
            return LerDBF(FileName, "*", filtro);
        }

        /// <summary>
        /// Opens the file's folder read-only and runs select Fields from the file, with filtro
        /// appended as is, so it must be a complete clause; provider errors are rethrown.
        /// </summary>
        public static DataTable LerDBF(string FileName, string Fields, string filtro = "")
        {
            // Verificar pasta esquerda pela ".."
            string FilePath;
            string FileNameOnly;
            // A bare file name is looked up in the current directory.
            if (FileName.LastIndexOf(@"\") == -1)
            {
                FileNameOnly = FileName;
                FilePath = Path.GetFullPath(@".");
            }
            else
            {
                FileNameOnly = Path.GetFileName(FileName);
                FilePath = Path.GetDirectoryName(FileName);
            }

            // A leading ..\ is resolved against the current directory.
            if (FilePath.StartsWith(@"..\"))
            {
                FilePath = Path.GetFullPath(FilePath);
            }

            DataTable dt = new DataTable();

            using (OleDbConnection con = new OleDbConnection("Provider=VFPOLEDB.1;Mode=Read;Data Source=" + FilePath))
            {
                try
                {
                    con.Open();
                    if (con.State == ConnectionState.Open)
                    {
                        string strSql = "select " + Fields + " from " + FileNameOnly;
                        if (!String.IsNullOrEmpty(filtro))
                        {
                            strSql += " " + filtro;
                        }

                        OleDbCommand com = new OleDbCommand(strSql, con);

                        OleDbDataAdapter ada = new OleDbDataAdapter(com);

                        ada.Fill(dt);

                        con.Close();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return dt;
        }

        /// <summary>
        /// Decodes the whole array with a fixed eight-character key.
        /// </summary>
        public string CodeDecript(byte[] lcPalavra)
        {
            char[] lcCode = { 'K', 'E', 'Y', '_', 'P', 'L', 'C', 'H' };

            return CodeDecript(lcPalavra, lcCode, 0, lcPalavra.Length);
        }

        /// <summary>
        /// Shifts each character of a seven-character key by code mod 10, e.g. code 13 adds 3; a
        /// negative code gives a shift from -9 to 0.
        /// </summary>
        public string CodeDecript(byte[] lcPalavra, int code)
        {
            char[] lcCode = { 'K', 'E', 'Y', '_', 'P', 'L', 'C' };

            code %= 10;
            for (int i = 0; i < lcCode.Length; i++)
            {
                lcCode[i] = (char)(lcCode[i] + code);
            }

            return CodeDecript(lcPalavra, lcCode, 0, lcPalavra.Length);
        }

        /// <summary>
        /// Same key shift, but decodes only tamanho bytes starting at inicio.
        /// </summary>
        public string CodeDecript(byte[] lcPalavra, int code, int inicio, int tamanho)
        {
            char[] lcCode = { 'K', 'E', 'Y', '_', 'P', 'L', 'C' };

            code %= 10;
            for (int i = 0; i < lcCode.Length; i++)
            {
                lcCode[i] = (char)(lcCode[i] + code);
            }

            return CodeDecript(lcPalavra, lcCode, inicio, tamanho);
        }
                
        /// <summary>
        /// XORs each byte with the key, cycling back to its first character; e.g. with a
        /// seven-character key, the eighth byte pairs with key character 0. inicio plus tamanho
        /// past the array end throws IndexOutOfRangeException.
        /// </summary>
        public string CodeDecript(byte[] lcPalavra, char[] lcCode, int inicio, int tamanho)
        {
            StringBuilder retorno = new StringBuilder(tamanho);
            int indiceCode = 0;
            for (int i = inicio; i < inicio + tamanho; i++)
            {
                retorno.Append((char)(lcPalavra[i] ^ lcCode[indiceCode]));
                indiceCode++;
                if (indiceCode >= lcCode.Length)
                {
                    indiceCode = 0;
                }
            }
            return retorno.ToString();
        }
                
        /// <summary>
        /// Writes two lowercase hex digits per byte, the inverse of StringHexToByteArray.
        /// </summary>
        public string ByteArrayToStringHex(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Reads two characters at a time, ignoring an odd trailing character; non-hex text throws
        /// FormatException.
        /// </summary>
        public byte[] StringHexToByteArray(string hex)
        {
            int NumberChars = hex.Length / 2;
            byte[] bytes = new byte[NumberChars];
            using (var sr = new StringReader(hex))
            {
                for (int i = 0; i < NumberChars; i++)
                    bytes[i] = Convert.ToByte(new string(new char[2] { (char)sr.Read(), (char)sr.Read() }), 16);
            }
            return bytes;
        }


    }
}
