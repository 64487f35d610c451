// Stand-in do SQL Server: fala em 127.0.0.1:1433 o mínimo de TDS 7.4 que o SqlClient do Mono usa
// e entrega cada conexão ao PostgreSQL (Npgsql), que autentica o login e executa o T-SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace Servidores
{
    public class ServidorTds
    {
        private TcpListener Ouvinte;

        public ServidorTds(int porta = 1433)
        {
            Ouvinte = new TcpListener(IPAddress.Loopback, porta);
        }

        public void Iniciar()
        {
            Ouvinte.Start();
            new Thread(() => { while (true) { TcpClient cliente = Ouvinte.AcceptTcpClient(); new Thread(() => Atender(cliente)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        private void Atender(TcpClient cliente)
        {
            NpgsqlConnection pg = null;
            try
            {
                using (cliente)
                using (NetworkStream rede = cliente.GetStream())
                {
                    byte tipo;
                    byte[] mensagem;
                    while ((mensagem = LerMensagem(rede, out tipo)) != null)
                    {
                        MemoryStream resposta = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(resposta, Encoding.Unicode);
                        // Only prelogin, login and SQL batch messages are answered; every other
                        // type gets error 50000 here, including the RPC requests that SqlClient
                        // uses for parameterized commands and that SQL Server accepts. A batch
                        // sent before a successful login gets the same error.
                        if (tipo == 0x12) PreLogin(w);
                        else if (tipo == 0x10) pg = Login(mensagem, w);
                        else if (tipo == 0x01 && pg != null) Lote(pg, mensagem, w);
                        else Erro(w, 50000, "Mensagem TDS não suportada: 0x" + tipo.ToString("X2"));
                        Enviar(rede, resposta.ToArray());
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                if (pg != null) pg.Dispose();
            }
        }

        // Junta os pacotes de uma mensagem (cabeçalho de 8 bytes; status 0x01 = último pacote).
        private static byte[] LerMensagem(Stream rede, out byte tipo)
        {
            MemoryStream mensagem = new MemoryStream();
            byte[] cabecalho = new byte[8];
            tipo = 0;
            do
            {
                if (!Ler(rede, cabecalho)) return null;
                tipo = cabecalho[0];
                byte[] dados = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
                if (!Ler(rede, dados)) return null;
                mensagem.Write(dados, 0, dados.Length);
            } while ((cabecalho[1] & 0x01) == 0);
            return mensagem.ToArray();
        }

        private static bool Ler(Stream rede, byte[] buffer)
        {
            for (int lidos = 0, n; lidos < buffer.Length; lidos += n)
                if ((n = rede.Read(buffer, lidos, buffer.Length - lidos)) == 0) return false;
            return true;
        }

        private static void Enviar(Stream rede, byte[] resposta)
        {
            int pacote = 1, inicio = 0;
            do
            {
                int tamanho = Math.Min(4088, resposta.Length - inicio);
                bool ultimo = inicio + tamanho == resposta.Length;
                rede.Write(new byte[] { 0x04, (byte)(ultimo ? 0x01 : 0x00), (byte)((tamanho + 8) >> 8), (byte)(tamanho + 8), 0, 0, (byte)pacote++, 0 }, 0, 8);
                rede.Write(resposta, inicio, tamanho);
                inicio += tamanho;
            } while (inicio < resposta.Length);
        }

        private static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION = 2 (sem suporte: não há TLS), INSTOPT, MARS; os dados começam após as 4 opções e o 0xFF.
            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02, 0, 0 });
        }

        private static NpgsqlConnection Login(byte[] login, BinaryWriter w)
        {
            string usuario = Campo(login, 40), banco = Campo(login, 68);
            byte[] senha = login.Skip(BitConverter.ToUInt16(login, 44)).Take(BitConverter.ToUInt16(login, 46) * 2).Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
            NpgsqlConnection pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = "localhost", Username = usuario, Password = Encoding.Unicode.GetString(senha), Database = banco }.ToString());
            try
            {
                pg.Open();
            }
            catch (Exception)
            {
                pg.Dispose();
                Erro(w, 18456, "Login failed for user '" + usuario + "'.");
                return null;
            }
            EnvChange(w, 1, BVarchar(banco));
            EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            byte[] programa = BVarchar("Servidores TDS");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + programa.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            w.Write(programa);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0x00, 0);
            return pg;
        }

        private static string Campo(byte[] login, int posicao)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, posicao), BitConverter.ToUInt16(login, posicao + 2) * 2);
        }

        private static void EnvChange(BinaryWriter w, byte tipo, byte[] novo)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + novo.Length + 1));
            w.Write(tipo);
            w.Write(novo);
            w.Write((byte)0);
        }

        private static void Lote(NpgsqlConnection pg, byte[] lote, BinaryWriter w)
        {
            int cabecalhos = BitConverter.ToInt32(lote, 0);
            // The batch runs on PostgreSQL, not on a T-SQL engine. Apart from ISNULL becoming
            // COALESCE, any T-SQL that PostgreSQL rejects comes back as error 50000 instead of SQL
            // Server's own result or error number.
            string sql = Regex.Replace(Encoding.Unicode.GetString(lote, cabecalhos, lote.Length - cabecalhos), @"\bISNULL\s*\(", "COALESCE(", RegexOptions.IgnoreCase);
            MemoryStream resultados = new MemoryStream();
            BinaryWriter r = new BinaryWriter(resultados, Encoding.Unicode);
            try
            {
                using (NpgsqlCommand comando = new NpgsqlCommand(sql, pg))
                using (NpgsqlDataReader dr = comando.ExecuteReader())
                {
                    bool mais;
                    do
                    {
                        List<object[]> linhas = new List<object[]>();
                        while (dr.Read())
                        {
                            object[] valores = new object[dr.FieldCount];
                            dr.GetValues(valores);
                            linhas.Add(valores);
                        }
                        if (dr.FieldCount > 0) Resultado(dr, linhas, r);
                        mais = dr.NextResult();
                        Done(r, (ushort)(0x10 | (mais ? 0x01 : 0x00)), linhas.Count);
                    } while (mais);
                }
                w.Write(resultados.ToArray());
            }
            catch (NpgsqlException e)
            {
                Erro(w, 50000, e.Message);
            }
        }

        private static void Resultado(NpgsqlDataReader dr, List<object[]> linhas, BinaryWriter w)
        {
            w.Write((byte)0x81);
            w.Write((ushort)dr.FieldCount);
            byte[] escalas = new byte[dr.FieldCount];
            for (int i = 0; i < dr.FieldCount; i++)
            {
                Type tipo = dr.GetFieldType(i);
                w.Write(0);
                w.Write((ushort)0x0001);
                // Only int, long and decimal columns keep a numeric type here; any other type,
                // dates and booleans included, is sent as nvarchar text from Convert.ToString,
                // where SQL Server sends the column's declared type.
                if (tipo == typeof(int) || tipo == typeof(long)) w.Write(new byte[] { 0x26, (byte)(tipo == typeof(int) ? 4 : 8) });
                else if (tipo == typeof(decimal))
                {
                    // The decimal scale is the largest scale among the returned values, with a
                    // fixed precision, rather than the declared precision and scale of the column
                    // that SQL Server reports.
                    escalas[i] = linhas.Select(l => l[i] is decimal ? (byte)(decimal.GetBits((decimal)l[i])[3] >> 16) : (byte)0).DefaultIfEmpty().Max();
                    w.Write(new byte[] { 0x6A, 17, 38, escalas[i] });
                }
                else w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                w.Write(BVarchar(dr.GetName(i)));
            }
            foreach (object[] linha in linhas)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < linha.Length; i++)
                {
                    Type tipo = dr.GetFieldType(i);
                    object valor = linha[i];
                    if (tipo == typeof(int) || tipo == typeof(long))
                    {
                        if (valor is DBNull) w.Write((byte)0);
                        else if (tipo == typeof(int)) { w.Write((byte)4); w.Write((int)valor); }
                        else { w.Write((byte)8); w.Write((long)valor); }
                    }
                    else if (tipo == typeof(decimal))
                    {
                        if (valor is DBNull) { w.Write((byte)0); continue; }
                        decimal numero = (decimal)valor;
                        int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(numero) * (decimal)Math.Pow(10, escalas[i])));
                        w.Write((byte)17);
                        w.Write((byte)(numero < 0 ? 0 : 1));
                        w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                    }
                    else if (valor is DBNull) w.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] texto = Encoding.Unicode.GetBytes(Convert.ToString(valor));
                        w.Write((ushort)texto.Length);
                        w.Write(texto);
                    }
                }
            }
        }

        private static void Erro(BinaryWriter w, int numero, string mensagem)
        {
            byte[] texto = Encoding.Unicode.GetBytes(mensagem), servidor = BVarchar("localhost");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + texto.Length + servidor.Length + 1 + 4));
            w.Write(numero);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)mensagem.Length);
            w.Write(texto);
            w.Write(servidor);
            w.Write((byte)0);
            w.Write(0);
            Done(w, 0x02, 0);
        }

        private static void Done(BinaryWriter w, ushort status, long linhas)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(linhas);
        }

        private static byte[] BVarchar(string texto)
        {
            return new byte[] { (byte)texto.Length }.Concat(Encoding.Unicode.GetBytes(texto)).ToArray();
        }
    }
}
