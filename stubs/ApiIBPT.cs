// Stand-in da API REST "De Olho no Imposto" do IBPT: GET /api/v1/produtos responde com a linha
// de TabelaIBPTax{uf}.csv (formato que SalvarTabelaCSV grava) para o codigo e o ex pedidos.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Servidores
{
    public class ApiIBPT
    {
        private HttpListener Ouvinte = new HttpListener();
        private string Token;
        private string Pasta;

        public ApiIBPT(string token, string pasta, string prefixo = "http://localhost:8091/")
        {
            Token = token;
            Pasta = pasta;
            Ouvinte.Prefixes.Add(prefixo);
        }

        public void Iniciar()
        {
            Ouvinte.Start();
            new Thread(() => { while (true) Responder(Ouvinte.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Responder(HttpListenerContext contexto)
        {
            var q = contexto.Request.QueryString;
            string arquivo = Path.Combine(Pasta, "TabelaIBPTax" + q["uf"] + ".csv"), json = "";
            string[] d = null;
            // Answers from the CSV file in Pasta rather than from IBPT's data, so vigência, key
            // and rates are whatever that file holds.
            if (contexto.Request.Url.AbsolutePath.TrimEnd('/') == "/api/v1/produtos" && q["token"] == Token && File.Exists(arquivo))
                d = File.ReadLines(arquivo).Skip(1).Select(l => l.Split(';')).FirstOrDefault(c => c[0] == q["codigo"] && c[1].TrimStart('0') == (q["ex"] ?? "").TrimStart('0'));
            contexto.Response.StatusCode = q["token"] != Token ? 403 : d == null ? 404 : 200;
            if (d != null)
                json = new JavaScriptSerializer().Serialize(new
                {
                    Codigo = d[0], UF = q["uf"], EX = int.Parse("0" + d[1]), Descricao = d[3].Trim('"'),
                    Nacional = decimal.Parse(d[4], CultureInfo.InvariantCulture), Estadual = decimal.Parse(d[6], CultureInfo.InvariantCulture),
                    Importado = decimal.Parse(d[5], CultureInfo.InvariantCulture), Municipal = decimal.Parse(d[7], CultureInfo.InvariantCulture),
                    Tipo = d[2], VigenciaInicio = d[8], VigenciaFim = d[9], Chave = d[10], Versao = d[11], Fonte = d[12]
                });
            byte[] corpo = Encoding.UTF8.GetBytes(json);
            contexto.Response.ContentType = "application/json; charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }
    }
}
