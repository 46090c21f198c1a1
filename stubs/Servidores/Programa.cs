// Stand-in: um só programa pequeno que faz as vezes dos servidores externos que não se podem ter
// aqui — SEFAZ (NF-e 4.00 e CT-e 3.00), o web service municipal de NFS-e (ABRASF 1.00), a API REST
// da Focus NFe, a Onvio (token OAuth e envio de lotes) e um servidor SMTP —, todos em 127.0.0.1.
// Responde com as mensagens reais de cada serviço, calculadas a partir do que recebe (nada fixo).
//
// Uso: mono Servidores.exe [--porta-http 18080] [--porta-smtp 2525] [--pasta <dir>]
//                          [--ambiente 2] [--atraso-sefaz <s>] [--atraso-nfse <s>]
//                          [--onvio-cliente <client_id>:<client_secret>]...
// --pasta guarda o estado (estado.json), o que foi recebido (recebidos/), os e-mails (emails/*.eml),
// os arquivos da Onvio (onvio/) e o pid (servidores.pid). Padrão: ./dados-servidores.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Servidores
{
    /// <summary>Uma requisição HTTP já lida.</summary>
    public class Requisicao
    {
        public string Metodo;
        /// <summary>Caminho sem a barra inicial e sem a query, ex.: "sefaz/nfe/status".</summary>
        public string Caminho;
        public NameValueCollection Query;
        public NameValueCollection Cabecalhos;
        public byte[] Corpo;
        public Uri Url;
        public string Texto => Encoding.UTF8.GetString(Corpo ?? new byte[0]);
        public string Cabecalho(string nome) => Cabecalhos?[nome];
    }

    /// <summary>Uma resposta HTTP a enviar.</summary>
    public class Resposta
    {
        public int Status = 200;
        public string TipoConteudo = "text/xml; charset=utf-8";
        public byte[] Corpo = new byte[0];
        public Dictionary<string, string> Cabecalhos = new Dictionary<string, string>();

        public static Resposta Xml(string xml, int status = 200) =>
            new Resposta { Status = status, TipoConteudo = "text/xml; charset=utf-8", Corpo = Encoding.UTF8.GetBytes(xml) };
        public static Resposta Json(string json, int status = 200) =>
            new Resposta { Status = status, TipoConteudo = "application/json; charset=utf-8", Corpo = Encoding.UTF8.GetBytes(json) };
        public static Resposta Texto(string texto, int status = 200) =>
            new Resposta { Status = status, TipoConteudo = "text/plain; charset=utf-8", Corpo = Encoding.UTF8.GetBytes(texto) };
    }

    public static class Programa
    {
        public static string Pasta;
        public static int PortaHttp = 18080;
        public static int PortaSmtp = 2525;
        /// <summary>Ambiente que o SEFAZ stand-in atende (1 produção, 2 homologação).</summary>
        public static int Ambiente = 2;
        public static double AtrasoSefaz = 0, AtrasoNfse = 0;
        public static readonly Dictionary<string, string> ClientesOnvio = new Dictionary<string, string>();
        public static Estado Estado;
        public static readonly object Trava = new object();

        public static int Main(string[] args)
        {
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            Pasta = Path.Combine(Environment.CurrentDirectory, "dados-servidores");
            for (int i = 0; i < args.Length; i++)
            {
                string valor() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("falta o valor de " + args[i]);
                switch (args[i])
                {
                    case "--porta-http": PortaHttp = int.Parse(valor()); break;
                    case "--porta-smtp": PortaSmtp = int.Parse(valor()); break;
                    case "--pasta": Pasta = Path.GetFullPath(valor()); break;
                    case "--ambiente": Ambiente = int.Parse(valor()); break;
                    case "--atraso-sefaz": AtrasoSefaz = double.Parse(valor(), System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--atraso-nfse": AtrasoNfse = double.Parse(valor(), System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--onvio-cliente":
                        var par = valor(); int p = par.IndexOf(':');
                        if (p <= 0) throw new ArgumentException("--onvio-cliente espera client_id:client_secret");
                        ClientesOnvio[par.Substring(0, p)] = par.Substring(p + 1);
                        break;
                    default:
                        Console.Error.WriteLine("Opção desconhecida: " + args[i]);
                        Console.Error.WriteLine("Uso: mono Servidores.exe [--porta-http 18080] [--porta-smtp 2525] [--pasta <dir>] [--ambiente 2] [--atraso-sefaz s] [--atraso-nfse s] [--onvio-cliente id:segredo]");
                        return 2;
                }
            }
            if (ClientesOnvio.Count == 0) ClientesOnvio["onvio-teste"] = "segredo-teste";

            Directory.CreateDirectory(Pasta);
            Estado = Estado.Carregar(Path.Combine(Pasta, "estado.json"));

            var ouvinte = new HttpListener();
            // The stub serves plain HTTP on the loopback address only, while the real SEFAZ web
            // services are reached over HTTPS with a client certificate in the TLS handshake, so
            // no transport certificate is checked here.
            ouvinte.Prefixes.Add("http://127.0.0.1:" + PortaHttp + "/");
            try
            {
                ouvinte.Start();
                new ServidorSmtp(PortaSmtp, Path.Combine(Pasta, "emails")).Iniciar();
            }
            catch (Exception e) when (e is HttpListenerException || e is System.Net.Sockets.SocketException)
            {
                Console.Error.WriteLine("Não foi possível escutar em 127.0.0.1 (HTTP " + PortaHttp + ", SMTP " + PortaSmtp + "): " + e.Message);
                Environment.Exit(3);
                return 3;
            }

            File.WriteAllText(Path.Combine(Pasta, "servidores.pid"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            Console.WriteLine("Servidores stand-in prontos: http://127.0.0.1:{0}/ (sefaz/, nfse/, focus/, arquivos/, onvio/, controle/), SMTP 127.0.0.1:{1}, pasta {2}",
                PortaHttp, PortaSmtp, Pasta);
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); }
                catch (Exception e) { Console.Error.WriteLine("HttpListener: " + e.Message); Thread.Sleep(100); continue; }
                ThreadPool.QueueUserWorkItem(_ => Atender(contexto));
            }
        }

        static void Atender(HttpListenerContext contexto)
        {
            Resposta resposta;
            Requisicao req = null;
            try
            {
                var r = contexto.Request;
                byte[] corpo;
                using (var ms = new MemoryStream()) { r.InputStream.CopyTo(ms); corpo = ms.ToArray(); }
                req = new Requisicao
                {
                    Metodo = r.HttpMethod.ToUpperInvariant(),
                    Caminho = Uri.UnescapeDataString(r.Url.AbsolutePath).TrimStart('/'),
                    Query = Util.LerFormulario(r.Url.Query.TrimStart('?')),
                    Cabecalhos = r.Headers,
                    Corpo = corpo,
                    Url = r.Url,
                };
                lock (Trava)
                {
                    resposta = Rotear(req);
                    Registrar(req, resposta);
                    if (!req.Caminho.StartsWith("controle/")) Estado.Salvar();   // GET também muda (processa pendentes, emite code)
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Erro ao atender " + req?.Metodo + " " + req?.Caminho + ": " + e);
                resposta = Resposta.Texto("Erro interno do stand-in: " + e.Message, 500);
            }
            try
            {
                var s = contexto.Response;
                s.StatusCode = resposta.Status;
                s.ContentType = resposta.TipoConteudo;
                foreach (var c in resposta.Cabecalhos) s.Headers[c.Key] = c.Value;
                s.ContentLength64 = resposta.Corpo.Length;
                s.OutputStream.Write(resposta.Corpo, 0, resposta.Corpo.Length);
                s.OutputStream.Close();
            }
            catch (Exception e) { Console.Error.WriteLine("Erro ao responder: " + e.Message); }
        }

        static Resposta Rotear(Requisicao req)
        {
            string c = req.Caminho;
            if (c.StartsWith("sefaz/")) return Sefaz.Atender(req, c.Substring(6));
            if (c.StartsWith("nfse/")) return NfseMunicipal.Atender(req, c.Substring(5));
            if (c.StartsWith("focus/arquivos/")) return Focus.Arquivo(req, c.Substring(6));
            if (c.StartsWith("focus/")) return Focus.Atender(req, c.Substring(6));
            if (c.StartsWith("onvio/")) return Onvio.Atender(req, c.Substring(6));
            // The controle/ routes exist only in this stub. They dump the whole state as JSON or
            // change the processing delays at run time, and they are never written to recebidos
            // nor saved to estado.json.
            if (c == "controle/estado" && req.Metodo == "GET")
                return Resposta.Json(Newtonsoft.Json.JsonConvert.SerializeObject(Estado, Newtonsoft.Json.Formatting.Indented));
            if (c == "controle/atraso" && req.Metodo == "POST")
            {   // muda, sem reiniciar, o tempo em que os lotes ficam "em processamento" (?sefaz=s&nfse=s)
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (req.Query["sefaz"] != null) AtrasoSefaz = double.Parse(req.Query["sefaz"], inv);
                if (req.Query["nfse"] != null) AtrasoNfse = double.Parse(req.Query["nfse"], inv);
                return Resposta.Texto("ok");
            }
            return Resposta.Texto("Não encontrado: /" + c, 404);
        }

        /// <summary>Guarda cada requisição e sua resposta em &lt;pasta&gt;/recebidos (o que os testes conferem).</summary>
        static void Registrar(Requisicao req, Resposta resp)
        {
            if (req.Caminho.StartsWith("controle/")) return;
            var pasta = Path.Combine(Pasta, "recebidos");
            Directory.CreateDirectory(pasta);
            long n = ++Estado.SequenciaRegistro;
            string nome = string.Format("{0:000000}-{1}-{2}", n, req.Metodo,
                new string(req.Caminho.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()));
            if (nome.Length > 120) nome = nome.Substring(0, 120);
            var cab = new StringBuilder();
            cab.Append(req.Metodo).Append(' ').Append(req.Url.PathAndQuery).Append('\n');
            foreach (string k in req.Cabecalhos) cab.Append(k).Append(": ").Append(req.Cabecalhos[k]).Append('\n');
            cab.Append('\n');
            File.WriteAllBytes(Path.Combine(pasta, nome + ".req"), Encoding.UTF8.GetBytes(cab.ToString()).Concat(req.Corpo).ToArray());
            File.WriteAllBytes(Path.Combine(pasta, nome + ".resp"),
                Encoding.UTF8.GetBytes(resp.Status + " " + resp.TipoConteudo + "\n\n").Concat(resp.Corpo).ToArray());
        }

        /// <summary>Hora de Brasília (UTC−3), como os servidores reais carimbam.</summary>
        public static DateTimeOffset Agora => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-3));
        public static string DataHora(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
    }
}
