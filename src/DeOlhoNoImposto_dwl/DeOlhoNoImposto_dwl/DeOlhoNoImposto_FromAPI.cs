/*
 * Builds or refreshes a per-state CSV table of tax rates by querying a REST product endpoint once
 * for each fiscal classification and exception pair found in the SQL Server Mercadoria table.
 * GerarTabelaIBPT drives the flow. It normalizes the folder and calls LerConfiguracoes to read the
 * CFG file and the state and CNPJ. It keeps an existing CSV whose first data row is valid for more
 * than two more days; otherwise it samples products with ListaNcmProdutos, queries each through
 * DownLoadFromAPI and writes the results with SalvarTabelaCSV. Parsed rows live in the static
 * ListaItemDONI dictionary keyed by ChaveBusca, which every instance shares and which IsValid
 * reads.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.Net.Http;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections;
using System.Globalization;
using System.Collections.Specialized;
using System.Net;
using System.Web.Script.Serialization;

namespace DeOlhoNoImposto_dwl
{
    public class DeOlhoNoImposto_FromAPI
    {

        /// <summary>
        /// Sent as the token parameter on every request; LerConfiguracoes replaces it with a
        /// non-blank TokenIBPT value from the CFG file and then clears Cnpj so that it is read from
        /// the database.
        /// </summary>
        private string Token = "YOUR_IBPT_TOKEN";
        /// <summary>
        /// Base endpoint that ToQueryString output is appended to; a non-blank UrlIBPT tag in the
        /// CFG file overrides it.
        /// </summary>
        private string UrlIBPT = "https://apidoni.ibpt.org.br/api/v1/produtos";


        // ---- Parâmetros do DeOlhoNoImposto.CFG ----
        public string UF { get; set; }
        /// <summary>
        /// Ends with a backslash once GerarTabelaIBPT has set it, so the CFG and CSV file names can
        /// be appended directly.
        /// </summary>
        public string Pasta { get; set; }
        /// <summary>
        /// Full CSV path, e.g. C:\dados\TabelaIBPTaxSP.csv when UF is SP; SalvarTabelaCSV
        /// overwrites this file.
        /// </summary>
        public string NomeArquivo { get; set; }
        /// <summary>
        /// True only when the CFG OptanteCartaz tag holds S in either case; GerarTabelaIBPT then
        /// returns false without touching the table.
        /// </summary>
        public bool OptanteCartaz { get; set; }
        /// <summary>
        /// Set to 1 when the CFG TipoMensagem tag trims to 1 and to 2 otherwise; it stays 0 when
        /// there is no CFG file.
        /// </summary>
        public int TipoMensagem { get; set; }

        /// <summary>
        /// Returns true only when a download produced at least one row and the CSV was rewritten,
        /// and false when the CFG opts out, the existing table is still current or nothing came
        /// back; pastaDestino must not be null because Trim is called on it.
        /// </summary>
        public bool GerarTabelaIBPT(string pastaDestino)
        {
            // Teste de download das tabelas
            Pasta = pastaDestino.Trim();
            // Example: C:\dados becomes C:\dados\.
            if (!Pasta.EndsWith(@"\")) Pasta += @"\";

            // Must run before NomeArquivo is built, because it sets the UF used in the file name.
            LerConfiguracoes();
            if (OptanteCartaz)
            {
                return false;
            }

            // Caso a tabela bater vigência válida permanece como está
            NomeArquivo = string.Format(Pasta + "TabelaIBPTax{0}.csv", UF);
            if (File.Exists(NomeArquivo))
            {
                // Only the second line, the first data row after the header, is parsed, and its
                // end date stands for the whole table.
                string[] lines = File.ReadAllLines(NomeArquivo, Encoding.Default);
                ItemDONI item = new ItemDONI(lines[1]);
                // Example: on the 10th, a DataFin of the 13th passes because it is later than the
                // 12th, but a DataFin of the 12th does not, so the table is regenerated once two
                // days or fewer remain.
                if (item.DataFin.Ticks > DateTime.Now.Date.AddDays(2).Ticks)
                {
                    // Only that one sample row is loaded into the shared dictionary, which is
                    // enough for IsValid.
                    ListaItemDONI.Add(item.ChaveBusca, item);
                    return false;
                }
            }

            // Sampling and download happen only when the CSV is missing or near its end date.
            List<AmostraNCM> amostraNCM = ListaNcmProdutos();
            Dictionary<string, ItemDONI> listaDONI = DownLoadFromAPI(amostraNCM);
            if (listaDONI.Count > 0)
            {
                // Replaces the shared dictionary rather than merging into it; when nothing was
                // downloaded, its previous contents stay.
                ListaItemDONI = listaDONI;
                SalvarTabelaCSV();
            }

            return listaDONI.Count > 0;
        }


        #region Baixar pela API Rest

        /// <summary>
        /// Writes every row of the shared dictionary to NomeArquivo in the 13-column semicolon
        /// layout that the ItemDONI(string) constructor reads back, replacing any previous file.
        /// </summary>
        private void SalvarTabelaCSV()
        {
            List<ItemDONI> itensFile = ListaItemDONI.Values.ToList();
            // Gravar a nova tabela.
            var sb = new StringBuilder();
            sb.AppendLine("codigo;ex;tipo;descricao;nacionalfederal;importadosfederal;estadual;municipal;vigenciainicio;vigenciafim;chave;versao;fonte");
            foreach (var item in itensFile)
            {
                // Double quotes inside Descricao become spaces before the text is wrapped in
                // quotes; rates get two decimals with a dot whatever the culture, e.g. 13,45
                // becomes 13.45.
                string linha =
                    item.NCM_NBS + ";" +
                    item.EX + ";" +
                    item.Tipo + ";" +
                    "\"" + item.Descricao.Replace('"', ' ') + "\";" +
                    item.AliquotaFederalNac.ToString("0.00").Replace(',', '.') + ";" +
                    item.AliquotaFederalImp.ToString("0.00").Replace(',', '.') + ";" +
                    item.AliquotaEstadual.ToString("0.00").Replace(',', '.') + ";" +
                    item.AliquotaMunicipal.ToString("0.00").Replace(',', '.') + ";" +
                    item.DataIni.ToString("dd/MM/yyyy") + ";" +
                    item.DataFin.ToString("dd/MM/yyyy") + ";" +
                    item.Chave + ";" +
                    item.Versao + ";" +
                    item.Fonte;

                sb.AppendLine(linha);
            }

            File.WriteAllText(NomeArquivo, sb.ToString());
        }

        /// <summary>
        /// Trecho para baixar o arquivo via API antes de baixar o arquivo
        /// </summary>
        private Dictionary<string, ItemDONI> DownLoadFromAPI(List<AmostraNCM> amostrasNCM)
        {
            // Keyed by ChaveBusca; the first response for a key is kept.
            Dictionary<string, ItemDONI> listaDONI = new Dictionary<string, ItemDONI>();
            // One GET per sample; a failure, a non-OK status or an empty code skips only that
            // sample.
            foreach (AmostraNCM amostraNCM in amostrasNCM)
            {
                NameValueCollection parametros = new NameValueCollection();
                parametros.Add("token", Token);
                // Holds the configured default unless LerConfiguracoes cleared it and refilled it
                // from Param_Geral.
                parametros.Add("cnpj", Cnpj);
                parametros.Add("codigo", amostraNCM.Clas_Fisc);
                parametros.Add("uf", UF);
                parametros.Add("ex", amostraNCM.Clas_Fisc_Ex);
                parametros.Add("descricao", amostraNCM.Descricao);
                parametros.Add("unidadeMedida", amostraNCM.Sigla_Unidade);
                // Example: a price shown as 12,50 under a comma-decimal culture is sent as 12.50.
                parametros.Add("valor", amostraNCM.Venda.ToString().Replace(",","."));
                parametros.Add("gtin", "Sem GTIN");

                // The endpoint followed by the encoded query, e.g.
                // base?token=...&cnpj=...&codigo=...
                Uri url = new Uri(UrlIBPT + ToQueryString(parametros));

                // A new client per sample with the full URL as its base address, so GetAsync with
                // an empty relative URI requests exactly that URL.
                using (HttpClient client = new HttpClient { BaseAddress = url })
                {
                    HttpResponseMessage resposta;
                    try
                    {
                        // .Result blocks until the response arrives; connection failures surface
                        // as AggregateException and move on to the next sample.
                        resposta = client.GetAsync("").Result;
                    }
                    catch (AggregateException)
                    {
                        continue;
                    }

                    using (HttpResponseMessage res = resposta)
                    {
                        // The body is read before the status is checked.
                        string strRetorno = res.Content.ReadAsStringAsync().Result;

                        if (res.StatusCode != HttpStatusCode.OK)
                        {
                            continue;
                        }

                        JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                        ProdutoDTO responseModel = ser.Deserialize<ProdutoDTO>(strRetorno);

                        // A response without a code counts as no match for this sample.
                        if (string.IsNullOrWhiteSpace(responseModel.Codigo))
                        {
                            continue;
                        }

                        ItemDONI itemIBPT = new ItemDONI();
                        itemIBPT.NCM_NBS = responseModel.Codigo;
                        // EX is an int, so leading zeros are already gone; TrimStart turns 0 into
                        // an empty string, which ChaveBusca later pads to 00.
                        itemIBPT.EX = responseModel.EX.ToString().TrimStart('0');
                        itemIBPT.Tipo = responseModel.Tipo;
                        itemIBPT.Descricao = responseModel.Descricao;
                        itemIBPT.AliquotaFederalNac = responseModel.Nacional;
                        itemIBPT.AliquotaFederalImp = responseModel.Importado;
                        itemIBPT.AliquotaEstadual = responseModel.Estadual;
                        itemIBPT.AliquotaMunicipal = responseModel.Municipal;
                        itemIBPT.DataIni = responseModel.VigenciaInicioParse();
                        itemIBPT.DataFin = responseModel.VigenciaFimParse();
                        itemIBPT.Chave = responseModel.Chave;
                        itemIBPT.Versao = responseModel.Versao;
                        itemIBPT.Fonte = responseModel.Fonte;

                        // Later responses with the same key are dropped.
                        if (!listaDONI.ContainsKey(itemIBPT.ChaveBusca)) listaDONI.Add(itemIBPT.ChaveBusca, itemIBPT);
                    }
                }


            }
            return listaDONI;
        }

        /// <summary>
        /// Target of JavaScriptSerializer for one product response; EX is numeric and the validity
        /// dates stay text until the Parse methods convert them.
        /// </summary>
        public class ProdutoDTO
        {
            public string Codigo { get; set; }
            public string UF { get; set; }
            public int EX { get; set; }
            public string Descricao { get; set; }
            public decimal Nacional { get; set; }
            public decimal Estadual { get; set; }
            public decimal Importado { get; set; }
            public decimal Municipal { get; set; }
            public string Tipo { get; set; }
            public string VigenciaInicio { get; set; }
            public string VigenciaFim { get; set; }
            public string Chave { get; set; }
            public string Versao { get; set; }
            public string Fonte { get; set; }

            /// <summary>
            /// Parses dd/MM/yyyy and falls back to today when the text is missing or malformed; a
            /// future start is clamped to today, e.g. the first day of next year becomes today's
            /// date.
            /// </summary>
            public DateTime VigenciaInicioParse()
            {
                DateTime dataInicial;
                if (DateTime.TryParseExact(VigenciaInicio, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dataInicial))
                {
                    if (dataInicial.Ticks > DateTime.Now.Ticks)
                    {
                        dataInicial = DateTime.Now.Date;
                    }
                }
                else dataInicial = DateTime.Now.Date;
                return dataInicial;
            }

            /// <summary>
            /// Falls back to seven days from today when the end date is missing or malformed, which
            /// still passes GerarTabelaIBPT's two-day check on the next run.
            /// </summary>
            public DateTime VigenciaFimParse()
            {
                DateTime dataFinal;
                if (!DateTime.TryParseExact(VigenciaFim, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dataFinal))
                    dataFinal = DateTime.Now.Date.AddDays(7);
                return dataFinal;
            }
        }

        #endregion

        /// <summary>
        /// Static, so every instance and call shares one table; GerarTabelaIBPT fills it and
        /// IsValid reads it.
        /// </summary>
        private static Dictionary<string, ItemDONI> ListaItemDONI = new Dictionary<string, ItemDONI>();

        /// <summary>
        /// One rate row, with code, exception, percentage rates and validity window, built either
        /// from an API response or from a CSV line.
        /// </summary>
        public class ItemDONI
        {
            //codigo;ex;tipo;descricao;nacionalfederal;importadosfederal;estadual;municipal;vigenciainicio; vigenciafim; chave; versao; fonte
            public string NCM_NBS;
            public string EX;
            /// <summary>
            /// Only the CSV constructor fills this, from the third column, which SalvarTabelaCSV
            /// writes from Tipo.
            /// </summary>
            public string Tabela;
            public decimal AliquotaFederalNac;
            public decimal AliquotaFederalImp;
            public decimal AliquotaEstadual;
            public decimal AliquotaMunicipal;
            public DateTime DataIni;
            public DateTime DataFin;
            public string Chave;
            public string Versao;
            public string Fonte;
            public string Descricao;
            public string Tipo;

            /// <summary>
            /// Example: code 2202100 with EX 1 gives 002202100 + 01 = 00220210001; a null NCM_NBS
            /// or EX throws NullReferenceException.
            /// </summary>
            public string ChaveBusca { get { return NCM_NBS.Trim().PadLeft(9, '0') + EX.Trim().PadLeft(2, '0'); } }
            /// <summary>
            /// Only the CSV-line constructor sets this, so rows built from the API keep false.
            /// </summary>
            public bool Valido = false;

            public ItemDONI() { }

            /// <summary>
            /// Expects at least 13 semicolon-separated fields; fewer throw
            /// IndexOutOfRangeException, and malformed numbers or dates throw FormatException.
            /// </summary>
            public ItemDONI(string linhaIBPT)
            {
                string[] dados = linhaIBPT.Split(';');
                NCM_NBS = dados[0];
                EX = dados[1];
                Tabela = dados[2];
                // The dot is swapped for a comma and parsed with the current culture, so 13.45
                // reads as 13,45 under a comma-decimal culture.
                AliquotaFederalNac = decimal.Parse(dados[4].Replace('.', ','));
                AliquotaFederalImp = decimal.Parse(dados[5].Replace('.', ','));
                AliquotaEstadual = decimal.Parse(dados[6].Replace('.', ','));
                AliquotaMunicipal = decimal.Parse(dados[7].Replace('.', ','));
                DataIni = DateTime.ParseExact(dados[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                DataFin = DateTime.ParseExact(dados[9], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                Chave = dados[10];
                Versao = dados[11];
                Fonte = dados[12];

                // Invalid more than 30 days before DataIni or after DataFin plus one day; e.g. a
                // DataFin of 31/03 stops counting once the clock passes 01/04 00:00.
                if (DateTime.Now < DataIni.AddDays(-30d) || DateTime.Now > DataFin.AddDays(1d)) { return; }
                // A blank key, version or source also leaves Valido false.
                if (Chave.Trim() == "") { return; }
                if (Versao.Trim() == "") { return; }
                if (Fonte.Trim() == "") { return; }

                Valido = true;

            }

            /// <summary>
            /// Uses the imported rate when origem occurs inside the text 1267, such as 1, 2, 6 or
            /// 7, and the national rate otherwise; e.g. 100.00 at 13.45 gives 13.45, and
            /// decimal.Round rounds halves to even, so 0.125 gives 0.12.
            /// </summary>
            public decimal ValorMedioFederal(decimal totalItem, string origem)
            {
                if ("1267".Contains(origem)) return decimal.Round(totalItem * AliquotaFederalImp / 100, 2);
                else return decimal.Round(totalItem * AliquotaFederalNac / 100, 2);
            }

            public decimal ValorMedioEstadual(decimal totalItem)
            {
                return decimal.Round(totalItem * AliquotaEstadual / 100, 2);
            }

            public decimal ValorMedioMunicipal(decimal totalItem)
            {
                return decimal.Round(totalItem * AliquotaMunicipal / 100, 2);
            }

            /// <summary>
            /// Adds three separately rounded parts, so the sum can differ by a cent from applying
            /// the combined rate once.
            /// </summary>
            public decimal ValorMedioGeral(decimal totalItem, string origem)
            {
                return ValorMedioFederal(totalItem, origem) + ValorMedioEstadual(totalItem) + ValorMedioMunicipal(totalItem);
            }

        }

        /// <summary>
        /// One representative product per classification and exception pair, whose fields fill an
        /// API query.
        /// </summary>
        public class AmostraNCM
        {
            public string Clas_Fisc { get; set; }
            public string Clas_Fisc_Ex { get; set; }
            public int Id_Merc { get; set; }
            public string Descricao { get; set; }
            /// <summary>
            /// Stays 0 when the database value is NULL.
            /// </summary>
            public decimal Venda { get; set; }
            public string Sigla_Unidade { get; set; }

        }

        /// <summary>
        /// Reads connection data from Parconex.DBF in the application folder and returns one sample
        /// per clas_fisc and clas_fisc_ex pair, ordered by clas_fisc; any exception ends reading
        /// and returns what was gathered so far, possibly nothing.
        /// </summary>
        public List<AmostraNCM> ListaNcmProdutos()
        {
            // Baixar a lista de NCM e um produto de cada um.
            List<AmostraNCM> ncm = new List<AmostraNCM>();

            WelroRelSQL welroRelSQL = new WelroRelSQL();
            welroRelSQL.LerParconex(Application.StartupPath);

            System.Data.SqlClient.SqlConnection con = null;
            System.Data.SqlClient.SqlCommand com = null;
            System.Data.SqlClient.SqlDataReader dr = null;

            try
            {
                con = new System.Data.SqlClient.SqlConnection(welroRelSQL.AdoStringConnection());
                con.Open();
                // The inner query takes the highest id_merc per classification pair, grouping a
                // NULL exception as empty, and the join fetches that product's description, price
                // and unit.
                com = new System.Data.SqlClient.SqlCommand(@"
                    SELECT Resumo.clas_fisc, Resumo.clas_fisc_ex, Resumo.id_Merc
                         , Mercadoria.descricao, Mercadoria.venda, Mercadoria.sigla_unidade
                        FROM(SELECT Mercadoria.clas_fisc, ISNULL(Mercadoria.clas_fisc_ex, '') as clas_fisc_ex, MAX(Mercadoria.id_merc) as id_Merc
                                FROM Mercadoria
                                GROUP BY Mercadoria.clas_fisc, ISNULL(Mercadoria.clas_fisc_ex, '')
                                ) Resumo
                            LEFT JOIN Mercadoria ON Resumo.id_Merc = Mercadoria.id_merc
							ORDER BY clas_fisc", con);
                dr = com.ExecuteReader();
                while (dr.Read())
                {
                    // Rows without a classification are skipped.
                    if (Convert.IsDBNull(dr["clas_fisc"]) || string.IsNullOrWhiteSpace(dr["clas_fisc"].ToString())) continue;
                    AmostraNCM amostraNCM = new AmostraNCM();
                    amostraNCM.Clas_Fisc = ((dr["clas_fisc"]) ?? "").ToString();
                    amostraNCM.Clas_Fisc_Ex = ((dr["clas_fisc_ex"]) ?? "").ToString();
                    // An empty exception is sent as 0.
                    if (string.IsNullOrWhiteSpace(amostraNCM.Clas_Fisc_Ex)) amostraNCM.Clas_Fisc_Ex = "0";

                    amostraNCM.Descricao = ((dr["descricao"]) ?? "").ToString();
                    amostraNCM.Sigla_Unidade = ((dr["sigla_unidade"]) ?? "").ToString();
                    if (string.IsNullOrWhiteSpace(amostraNCM.Sigla_Unidade)) amostraNCM.Sigla_Unidade = "UN";

                    // GetInt32 and GetDecimal need int and decimal columns; another type throws
                    // and ends the loop through the catch.
                    if (!Convert.IsDBNull(dr["id_Merc"])) amostraNCM.Id_Merc = dr.GetInt32(dr.GetOrdinal("id_Merc"));
                    if (!Convert.IsDBNull(dr["venda"])) amostraNCM.Venda = dr.GetDecimal(dr.GetOrdinal("venda"));

                    ncm.Add(amostraNCM);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (dr != null) dr.Close();
                if (con != null && con.State == ConnectionState.Open) con.Close();
            }

            return ncm;
        }

        /// <summary>
        /// Sent with each request; cleared when the CFG supplies a token, after which it is
        /// refilled from Param_Geral.
        /// </summary>
        private string Cnpj = "YOUR_CNPJ";

        /// <summary>
        /// Reads optional tags from DeOlhoNoImposto.CFG with regular expressions rather than an XML
        /// parser, then reads UF and, when Cnpj is blank, the CNPJ from Param_Geral; database
        /// errors are swallowed and earlier values stay.
        /// </summary>
        private void LerConfiguracoes()
        {
            // When Pasta is blank nothing is read, not even UF.
            if (Pasta.Trim() == "") return;

            string CfgFile = Pasta + "DeOlhoNoImposto.CFG";

            if (File.Exists(CfgFile))
            {
                string xmlCfg = File.ReadAllText(CfgFile);
                // A missing tag gives an empty group; the greedy (.*) matches within a single
                // line.
                string strTipoMensagem = System.Text.RegularExpressions.Regex.Match(xmlCfg, @"<TipoMensagem>(.*)</TipoMensagem>").Groups[1].Value;
                // S in either case means true; any other value, or no tag, means false.
                OptanteCartaz = System.Text.RegularExpressions.Regex.Match(xmlCfg, @"<OptanteCartaz>(.*)</OptanteCartaz>").Groups[1].Value.ToUpper().CompareTo("S") == 0;
                string tokenIBPT = System.Text.RegularExpressions.Regex.Match(xmlCfg, @"<TokenIBPT>(.*)</TokenIBPT>").Groups[1].Value;
                string urlIBPT = System.Text.RegularExpressions.Regex.Match(xmlCfg, @"<UrlIBPT>(.*)</UrlIBPT>").Groups[1].Value;

                if (strTipoMensagem.Trim() == "1") TipoMensagem = 1;
                else TipoMensagem = 2;

                if (!string.IsNullOrWhiteSpace(tokenIBPT))
                {
                    Token = tokenIBPT;
                    Cnpj = "";
                }

                if (!string.IsNullOrWhiteSpace(urlIBPT)) UrlIBPT = urlIBPT;
            }

            WelroRelSQL welroRelSQL = new WelroRelSQL();
            welroRelSQL.LerParconex(Application.StartupPath);

            System.Data.SqlClient.SqlConnection con = null;
            System.Data.SqlClient.SqlCommand com = null;
            System.Data.SqlClient.SqlDataReader dr = null;

            try
            {
                con = new System.Data.SqlClient.SqlConnection(welroRelSQL.AdoStringConnection());

                con.Open();

                com = new System.Data.SqlClient.SqlCommand("SELECT Param_Geral.ValorParam FROM Param_Geral WHERE NomeParametro = 'ESTABELECIMENTO.estado'", con);
                dr = com.ExecuteReader();
                string UFJet = "";
                if (dr.Read()) UFJet = dr["ValorParam"].ToString();
                // A three-character value keeps its last two characters, e.g. 1sp gives SP; any
                // other length, including no row, falls back to SP.
                if (UFJet.Length == 3) UF = UFJet.Substring(1, 2).ToUpper();
                else UF = "SP";

                if (string.IsNullOrWhiteSpace(Cnpj))
                {
                    // The first reader must be closed before a second command runs on the same
                    // connection.
                    dr.Close();
                    com = new System.Data.SqlClient.SqlCommand("SELECT Param_Geral.ValorParam FROM Param_Geral WHERE NomeParametro = 'ESTABELECIMENTO.CNPJ'", con);
                    dr = com.ExecuteReader();
                    string cnpjJet = "";
                    if (dr.Read()) cnpjJet = dr["ValorParam"].ToString();
                    
                    // Drops the first character and then dots, slashes and hyphens, e.g.
                    // x12.345.678/0001-90 becomes 12345678000190.
                    if (!string.IsNullOrWhiteSpace(cnpjJet)) Cnpj = cnpjJet.Substring(1).Trim().Replace(".", "").Replace("/", "").Replace("-", "");
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Converte NameValueCollection em query string
        /// </summary>
        /// <param name="nvc">NameValueCollection datas</param>
        /// <returns>Retorn query string</returns>
        public string ToQueryString(NameValueCollection nvc)
        {
            // Each key is paired with each of its values, both URL-encoded, e.g. descricao=Agua
            // Mineral becomes descricao=Agua+Mineral.
            IEnumerable<string> array = from key in nvc.AllKeys
                                        from value in nvc.GetValues(key)
                                        select string.Format("{0}={1}", WebUtility.UrlEncode(key), WebUtility.UrlEncode(value));

            // The result starts with ? even when the collection is empty.
            return "?" + string.Join("&", array);
        }

        /// <summary>
        /// True when the shared dictionary has a row and its first entry ends today or later; only
        /// that entry is checked.
        /// </summary>
        public bool IsValid()
        {
            if (ListaItemDONI.Count == 0) return false;
            KeyValuePair<string, ItemDONI> item = ListaItemDONI.FirstOrDefault();
            if (item.Value.DataFin.Date.Ticks < DateTime.Now.Date.Ticks) return false;
            return true;
        }
    }
}
