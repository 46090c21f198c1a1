// Stand-in: o servidor SMTP de saída que o programa usa para mandar e-mails (host/porta lidos de
// sist_chat_contatos). Escuta em 127.0.0.1 (porta 2525 por padrão), sem STARTTLS; aceita EHLO/HELO,
// AUTH LOGIN/PLAIN (qualquer usuário e senha), MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT, e guarda
// cada mensagem tal como chegou em <pasta>/emails/<n>.eml; o envelope fica em estado.json (Emails).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Servidores
{
    public class ServidorSmtp
    {
        readonly int porta;
        readonly string pasta;
        TcpListener ouvinte;

        public ServidorSmtp(int porta, string pasta) { this.porta = porta; this.pasta = pasta; }

        public void Iniciar()
        {
            Directory.CreateDirectory(pasta);
            ouvinte = new TcpListener(IPAddress.Loopback, porta);
            ouvinte.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        var cliente = ouvinte.AcceptTcpClient();
                        new Thread(() => Sessao(cliente)) { IsBackground = true }.Start();
                    }
                    catch (Exception e) { Console.Error.WriteLine("SMTP: " + e.Message); Thread.Sleep(100); }
                }
            }) { IsBackground = true }.Start();
        }

        void Sessao(TcpClient cliente)
        {
            using (cliente)
            using (var rede = cliente.GetStream())
            {
                rede.ReadTimeout = 120000;
                var leitor = new StreamReader(rede, new UTF8Encoding(false), false);
                var escritor = new StreamWriter(rede, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                string helo = null, de = null, usuario = null;
                var para = new List<string>();
                escritor.WriteLine("220 127.0.0.1 ESMTP stand-in pronto");
                try
                {
                    string linha;
                    while ((linha = leitor.ReadLine()) != null)
                    {
                        // Only the first four characters pick the command, so a line such as EHLOX
                        // still runs as EHLO and STARTTLS lands in the STAR case, whereas a
                        // standard SMTP server matches the whole verb.
                        string cmd = linha.Length >= 4 ? linha.Substring(0, 4).ToUpperInvariant() : linha.ToUpperInvariant();
                        string arg = linha.Length > 5 ? linha.Substring(5).Trim() : "";
                        switch (cmd)
                        {
                            case "EHLO":
                                helo = arg; de = null; para.Clear();
                                escritor.WriteLine("250-127.0.0.1 olá " + arg);
                                // SIZE is announced here, but the DATA loop below reads text of
                                // any length and never answers 552, unlike an SMTP server that
                                // holds clients to the size it advertises.
                                escritor.WriteLine("250-SIZE 52428800");
                                escritor.WriteLine("250-8BITMIME");
                                escritor.WriteLine("250 AUTH LOGIN PLAIN");
                                break;
                            case "HELO":
                                helo = arg; de = null; para.Clear();
                                escritor.WriteLine("250 127.0.0.1 olá " + arg);
                                break;
                            case "AUTH":
                                usuario = Autenticar(arg, leitor, escritor);
                                break;
                            case "MAIL":
                                if (!arg.ToUpperInvariant().StartsWith("FROM:")) { escritor.WriteLine("501 Sintaxe: MAIL FROM:<endereço>"); break; }
                                de = Endereco(arg.Substring(5)); para.Clear();
                                escritor.WriteLine("250 2.1.0 Remetente aceito");
                                break;
                            case "RCPT":
                                if (de == null) { escritor.WriteLine("503 5.5.1 Primeiro MAIL FROM"); break; }
                                if (!arg.ToUpperInvariant().StartsWith("TO:")) { escritor.WriteLine("501 Sintaxe: RCPT TO:<endereço>"); break; }
                                para.Add(Endereco(arg.Substring(3)));
                                escritor.WriteLine("250 2.1.5 Destinatário aceito");
                                break;
                            case "DATA":
                                if (de == null || para.Count == 0) { escritor.WriteLine("503 5.5.1 Faltam MAIL FROM e RCPT TO"); break; }
                                escritor.WriteLine("354 Envie a mensagem; termine com <CRLF>.<CRLF>");
                                var msg = new StringBuilder();
                                string l;
                                // If the client drops the connection before the closing dot,
                                // ReadLine gives null, the loop ends and the partial text is still
                                // saved, whereas an SMTP server keeps a message only after the
                                // terminating dot line.
                                while ((l = leitor.ReadLine()) != null && l != ".")
                                    msg.Append(l.StartsWith("..") ? l.Substring(1) : l).Append("\r\n");
                                string arquivo = Guardar(msg.ToString(), de, para, usuario, helo);
                                escritor.WriteLine("250 2.0.0 Mensagem aceita: " + arquivo);
                                de = null; para.Clear();
                                break;
                            case "RSET":
                                de = null; para.Clear();
                                escritor.WriteLine("250 2.0.0 OK");
                                break;
                            case "NOOP":
                                escritor.WriteLine("250 2.0.0 OK");
                                break;
                            case "QUIT":
                                escritor.WriteLine("221 2.0.0 Até logo");
                                return;
                            case "STAR":
                                escritor.WriteLine("502 5.5.1 STARTTLS não disponível");
                                break;
                            default:
                                escritor.WriteLine("502 5.5.2 Comando não reconhecido");
                                break;
                        }
                    }
                }
                catch (IOException) { }
                catch (Exception e) { Console.Error.WriteLine("SMTP sessão: " + e.Message); }
            }
        }

        static string Endereco(string s)
        {
            s = s.Trim();
            int a = s.IndexOf('<'), b = s.IndexOf('>');
            if (a >= 0 && b > a) return s.Substring(a + 1, b - a - 1);
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        static string B64(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); } catch { return null; } }

        static string Autenticar(string arg, StreamReader leitor, StreamWriter escritor)
        {
            var partes = arg.Split(new[] { ' ' }, 2);
            string mecanismo = partes[0].ToUpperInvariant();
            if (mecanismo == "PLAIN")
            {
                string dados = partes.Length > 1 ? partes[1] : null;
                if (dados == null) { escritor.WriteLine("334 "); dados = leitor.ReadLine(); }
                var campos = (B64(dados ?? "") ?? "").Split('\0');
                if (campos.Length < 3) { escritor.WriteLine("501 5.5.2 AUTH PLAIN mal formado"); return null; }
                escritor.WriteLine("235 2.7.0 Autenticado");
                return campos[1];
            }
            if (mecanismo == "LOGIN")
            {
                string usuario = partes.Length > 1 ? B64(partes[1]) : null;
                if (usuario == null) { escritor.WriteLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:"))); usuario = B64(leitor.ReadLine() ?? ""); }
                escritor.WriteLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                var senha = B64(leitor.ReadLine() ?? "");
                if (usuario == null || senha == null) { escritor.WriteLine("501 5.5.2 AUTH LOGIN mal formado"); return null; }
                escritor.WriteLine("235 2.7.0 Autenticado");
                return usuario;
            }
            escritor.WriteLine("504 5.5.4 Mecanismo não suportado");
            return null;
        }

        string Guardar(string mensagem, string de, List<string> para, string usuario, string helo)
        {
            lock (Programa.Trava)
            {
                var e = Programa.Estado;
                string nome = (e.Emails.Count + 1).ToString("D6") + ".eml";
                while (File.Exists(Path.Combine(pasta, nome))) nome = (int.Parse(nome.Substring(0, 6)) + 1).ToString("D6") + ".eml";
                File.WriteAllText(Path.Combine(pasta, nome), mensagem, new UTF8Encoding(false));
                e.Emails.Add(new EmailRecebido
                {
                    Arquivo = nome, De = de, Para = new List<string>(para), Usuario = usuario, Helo = helo, Recebido = Programa.Agora,
                });
                e.Salvar();
                return nome;
            }
        }
    }
}
