// Stand-in do provider OLE DB do Visual FoxPro (VFPOLEDB.1), que só existe no Windows.
// Lê a .DBF da pasta "Data Source" e executa o SQL que WelroRelSQL.LerDBF monta:
// select * | expressão [as apelido], ... from arquivo [where campo = literal],
// com ALLTRIM, SUBSTR e STRCONV(x, 15). Compilado no exe fora do Windows.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal class OleDbConnection : IDisposable
    {
        public string Pasta;
        public ConnectionState State { get; private set; }

        public OleDbConnection(string connectionString)
        {
            // Only Data Source is read from the string, and Open merely checks that the folder
            // exists, while the real OleDbConnection loads the provider named in the connection
            // string.
            Pasta = new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"].ToString();
        }

        public void Open()
        {
            if (!Directory.Exists(Pasta)) throw new DirectoryNotFoundException(Pasta);
            State = ConnectionState.Open;
        }

        public void Close() { State = ConnectionState.Closed; }

        public void Dispose() { Close(); }
    }

    internal class OleDbCommand
    {
        public string CommandText;
        public OleDbConnection Connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }
    }

    internal class OleDbDataAdapter
    {
        private OleDbCommand Comando;

        public OleDbDataAdapter(OleDbCommand selectCommand) { Comando = selectCommand; }

        public int Fill(DataTable dataTable)
        {
            // Only a select list from a file with at most one equality filter is understood; other
            // SQL throws NotSupportedException, whereas the real adapter hands any command text to
            // the provider.
            Match sql = Regex.Match(Comando.CommandText, @"^\s*select\s+(.+?)\s+from\s+(\S+)(?:\s+where\s+(.+?)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!sql.Success) throw new NotSupportedException(Comando.CommandText);
            DataTable dbf = LerTabela(Comando.Connection.Pasta + "/" + sql.Groups[2].Value);

            List<DataRow> linhas = dbf.Rows.Cast<DataRow>().Where(l => !sql.Groups[3].Success || Igual(Avaliar(sql.Groups[3].Value, l), Avaliar(sql.Groups[4].Value, l))).ToList();
            if (sql.Groups[1].Value.Trim() == "*")
            {
                foreach (DataColumn coluna in dbf.Columns) dataTable.Columns.Add(coluna.ColumnName, coluna.DataType);
                foreach (DataRow linha in linhas) dataTable.Rows.Add(linha.ItemArray);
                return linhas.Count;
            }

            List<string> expressoes = new List<string>();
            int n = 0;
            foreach (string item in Dividir(sql.Groups[1].Value))
            {
                Match apelido = Regex.Match(item, @"^(.+?)\s+as\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string expressao = apelido.Success ? apelido.Groups[1].Value.Trim() : item.Trim();
                n++;
                // Expression column types come from the value in the first matching row, or string
                // when no row matches, instead of from a provider schema as in the real adapter.
                dataTable.Columns.Add(apelido.Success ? apelido.Groups[2].Value : dbf.Columns.Contains(expressao) ? expressao : "Exp_" + n,
                    linhas.Count > 0 ? Avaliar(expressao, linhas[0]).GetType() : typeof(string));
                expressoes.Add(expressao);
            }
            foreach (DataRow linha in linhas) dataTable.Rows.Add(expressoes.Select(e => Avaliar(e, linha)).ToArray());
            return linhas.Count;
        }

        private static DataTable LerTabela(string arquivo)
        {
            byte[] b = File.ReadAllBytes(arquivo);
            int registros = BitConverter.ToInt32(b, 4), cabecalho = BitConverter.ToUInt16(b, 8), tamanho = BitConverter.ToUInt16(b, 10);
            DataTable dt = new DataTable();
            List<int[]> campos = new List<int[]>(); // tipo, início, tamanho
            for (int p = 32, inicio = 1; b[p] != 0x0D; p += 32)
            {
                char tipo = (char)b[p + 11];
                dt.Columns.Add(Texto(b, p, 11).TrimEnd('\0'), tipo == 'N' ? typeof(decimal) : tipo == 'D' ? typeof(DateTime) : tipo == 'L' ? typeof(bool) : typeof(string));
                campos.Add(new int[] { tipo, inicio, b[p + 16] });
                inicio += b[p + 16];
            }
            for (int r = 0; r < registros; r++)
            {
                int registro = cabecalho + r * tamanho;
                if (b[registro] == '*') continue;
                DataRow linha = dt.NewRow();
                for (int c = 0; c < campos.Count; c++)
                {
                    string valor = Texto(b, registro + campos[c][1], campos[c][2]);
                    if (campos[c][0] == 'C') linha[c] = valor;
                    else if (valor.Trim() == "") linha[c] = DBNull.Value;
                    else if (campos[c][0] == 'N') linha[c] = decimal.Parse(valor, CultureInfo.InvariantCulture);
                    else if (campos[c][0] == 'D') linha[c] = DateTime.ParseExact(valor, "yyyyMMdd", CultureInfo.InvariantCulture);
                    else if (campos[c][0] == 'L') linha[c] = "TtYy".Contains(valor[0]);
                    else linha[c] = valor;
                }
                dt.Rows.Add(linha);
            }
            return dt;
        }

        // Um caractere por byte (Latin-1): o Parconex guarda bytes criptografados.
        private static string Texto(byte[] b, int inicio, int tamanho)
        {
            return new string(b.Skip(inicio).Take(tamanho).Select(x => (char)x).ToArray());
        }

        private static object Avaliar(string expressao, DataRow linha)
        {
            expressao = expressao.Trim();
            Match funcao = Regex.Match(expressao, @"^(\w+)\s*\((.*)\)$", RegexOptions.Singleline);
            if (funcao.Success)
            {
                List<object> a = Dividir(funcao.Groups[2].Value).Select(x => Avaliar(x, linha)).ToList();
                string s = a[0].ToString();
                switch (funcao.Groups[1].Value.ToUpper())
                {
                    case "ALLTRIM": return s.Trim(' ');
                    case "SUBSTR":
                        int inicio = Math.Min(Convert.ToInt32(a[1]) - 1, s.Length);
                        return a.Count > 2 ? s.Substring(inicio, Math.Min(Convert.ToInt32(a[2]), s.Length - inicio)) : s.Substring(inicio);
                    case "STRCONV":
                        if (Convert.ToInt32(a[1]) == 15) return string.Concat(s.Select(c => ((int)c).ToString("X2")));
                        break;
                }
                throw new NotSupportedException(expressao);
            }
            if (expressao.StartsWith("'") || expressao.StartsWith("\"")) return expressao.Substring(1, expressao.Length - 2);
            decimal numero;
            if (decimal.TryParse(expressao, NumberStyles.Number, CultureInfo.InvariantCulture, out numero)) return numero;
            return linha[expressao];
        }

        private static bool Igual(object campo, object literal)
        {
            if (literal is decimal) return !(campo is DBNull) && Convert.ToDecimal(campo) == (decimal)literal;
            return campo.ToString().TrimEnd() == literal.ToString().TrimEnd();
        }

        // Separa a lista pelas vírgulas de fora dos parênteses e das aspas.
        private static List<string> Dividir(string lista)
        {
            List<string> partes = new List<string>();
            int nivel = 0, inicio = 0;
            char aspas = '\0';
            for (int i = 0; i < lista.Length; i++)
            {
                char c = lista[i];
                if (aspas != '\0') { if (c == aspas) aspas = '\0'; }
                else if (c == '\'' || c == '"') aspas = c;
                else if (c == '(') nivel++;
                else if (c == ')') nivel--;
                else if (c == ',' && nivel == 0)
                {
                    partes.Add(lista.Substring(inicio, i - inicio));
                    inicio = i + 1;
                }
            }
            partes.Add(lista.Substring(inicio));
            return partes;
        }
    }
}
