// Stand-in: a Onvio (Thomson Reuters) — servidor OAuth (auth.thomsonreuters.com/oauth/…) e o envio
// de lotes de NF-e para o Domínio (api.onvio.com.br/dominio/invoice/v2/batches), em <base>/onvio/.
//   GET  oauth/authorize?client_id=…&redirect_uri=…[&state=…]  emite um "code" de uso único (10 min),
//        preso ao client_id e ao redirect_uri; responde 302 para redirect_uri?code=… e mostra o code.
//   POST oauth/token  (Basic base64(client_id:client_secret); form grant_type=authorization_code com
//        code e redirect_uri, ou grant_type=refresh_token com refresh_token) → access_token/refresh_token
//        novos (o refresh_token usado é revogado); code errado, usado, vencido → 400 invalid_grant.
//   POST dominio/invoice/v2/batches  (Bearer <access_token emitido>; multipart com file[]) → guarda os
//        arquivos em <pasta>/onvio/<id>/ e responde {"id":…,"status":{"code":"S1","message":…}}.
//   GET  dominio/invoice/v2/batches/<id>  situação de um lote recebido.
// Clientes: --onvio-cliente id:segredo (padrão onvio-teste:segredo-teste).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;

namespace Servidores
{
    public static class Onvio
    {
        static Estado E => Programa.Estado;
        static Resposta Json(object o, int status = 200) => Resposta.Json(JsonConvert.SerializeObject(o), status);
        static Resposta ErroOAuth(int status, string erro, string descricao) => Json(new { error = erro, error_description = descricao }, status);

        public static Resposta Atender(Requisicao req, string caminho)
        {
            if (caminho == "oauth/authorize" && req.Metodo == "GET") return Autorizar(req);
            if (caminho == "oauth/token" && req.Metodo == "POST") return Token(req);
            if (caminho == "dominio/invoice/v2/batches" && req.Metodo == "POST") return ReceberLote(req);
            if (caminho.StartsWith("dominio/invoice/v2/batches/") && req.Metodo == "GET") return ConsultarLote(req, caminho.Substring(27));
            return Json(new { error = "not_found", error_description = req.Metodo + " /onvio/" + caminho }, 404);
        }

        static Resposta Autorizar(Requisicao req)
        {
            string cliente = req.Query["client_id"], redirect = req.Query["redirect_uri"], estado = req.Query["state"];
            if (string.IsNullOrEmpty(cliente) || !Programa.ClientesOnvio.ContainsKey(cliente))
                return ErroOAuth(400, "invalid_client", "client_id desconhecido");
            if (string.IsNullOrEmpty(redirect)) return ErroOAuth(400, "invalid_request", "redirect_uri não informado");
            // The code is issued at once, with no sign-in or consent page. A real OAuth
            // authorization endpoint first has the user log in and approve the client, and only
            // then redirects to redirect_uri.
            var codigo = new CodigoOnvio { Codigo = Util.NovoId(), ClientId = cliente, RedirectUri = redirect, Expira = Programa.Agora.AddMinutes(10) };
            E.OnvioCodigos[codigo.Codigo] = codigo;
            string destino = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + codigo.Codigo
                + (string.IsNullOrEmpty(estado) ? "" : "&state=" + Uri.EscapeDataString(estado));
            var r = Resposta.Texto("code=" + codigo.Codigo + "\n", 302);
            r.Cabecalhos["Location"] = destino;
            return r;
        }

        static Resposta Token(Requisicao req)
        {
            string cliente = null, segredo = null;
            var h = req.Cabecalho("Authorization") ?? "";
            if (h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var par = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim()));
                    int i = par.IndexOf(':');
                    if (i > 0) { cliente = par.Substring(0, i); segredo = par.Substring(i + 1); }
                }
                catch { }
            }
            var form = Util.LerFormulario(req.Texto);
            if (cliente == null) { cliente = form["client_id"]; segredo = form["client_secret"]; }
            if (cliente == null || !Programa.ClientesOnvio.TryGetValue(cliente, out var certo) || certo != segredo)
                return ErroOAuth(401, "invalid_client", "Credenciais do cliente inválidas");
            var agora = Programa.Agora;
            switch (form["grant_type"])
            {
                case "authorization_code":
                    if (!E.OnvioCodigos.TryGetValue(form["code"] ?? "", out var c) || c.Usado || c.Expira < agora
                        || c.ClientId != cliente || c.RedirectUri != form["redirect_uri"])
                        return ErroOAuth(400, "invalid_grant", "Código de autorização inválido, vencido ou já usado");
                    c.Usado = true;
                    return Emitir(cliente);
                case "refresh_token":
                    if (!E.OnvioTokens.TryGetValue(form["refresh_token"] ?? "", out var t) || t.Tipo != "refresh" || t.Revogado
                        || t.ClientId != cliente || t.Expira < agora)
                        return ErroOAuth(400, "invalid_grant", "Refresh token inválido, vencido ou revogado");
                    t.Revogado = true;
                    return Emitir(cliente);
                default:
                    return ErroOAuth(400, "unsupported_grant_type", "grant_type não suportado: " + form["grant_type"]);
            }
        }

        static Resposta Emitir(string cliente)
        {
            var agora = Programa.Agora;
            var acesso = new TokenOnvio { Token = Util.NovoId() + Util.NovoId(), Tipo = "access", ClientId = cliente, Expira = agora.AddHours(24) };
            var renovacao = new TokenOnvio { Token = Util.NovoId() + Util.NovoId(), Tipo = "refresh", ClientId = cliente, Expira = agora.AddDays(120) };
            E.OnvioTokens[acesso.Token] = acesso;
            E.OnvioTokens[renovacao.Token] = renovacao;
            return Json(new
            {
                access_token = acesso.Token, refresh_token = renovacao.Token, token_type = "Bearer",
                expires_in = 86400, scope = "dominio.invoice",
            });
        }

        static TokenOnvio AcessoValido(Requisicao req)
        {
            var h = req.Cabecalho("Authorization") ?? "";
            if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return E.OnvioTokens.TryGetValue(h.Substring(7).Trim(), out var t) && t.Tipo == "access" && !t.Revogado && t.Expira > Programa.Agora ? t : null;
        }

        static Resposta ReceberLote(Requisicao req)
        {
            var acesso = AcessoValido(req);
            if (acesso == null) return Json(new { error = "invalid_token", error_description = "Bearer ausente, inválido ou vencido" }, 401);
            var partes = Multipart.Ler(req);
            var arquivos = partes.Where(p => p.NomeArquivo != null && (p.Nome == "file[]" || p.Nome == "file")).ToList();
            if (arquivos.Count == 0)
                return Json(new { status = new { code = "E1", message = "Nenhum arquivo recebido no campo file[]" } }, 400);
            foreach (var arq in arquivos)
            {
                string motivo = ConferirNFe(arq.Conteudo);
                if (motivo != null)
                    return Json(new { status = new { code = "E2", message = "Arquivo " + arq.NomeArquivo + " recusado: " + motivo } }, 400);
            }
            var lote = new LoteOnvio { Id = Util.NovoId(), ClientId = acesso.ClientId, Recebido = Programa.Agora, Codigo = "S1" };
            var pasta = Path.Combine(Programa.Pasta, "onvio", lote.Id);
            Directory.CreateDirectory(pasta);
            foreach (var arq in arquivos)
            {
                string nome = Path.GetFileName(arq.NomeArquivo.Replace('\\', '/'));
                File.WriteAllBytes(Path.Combine(pasta, nome), arq.Conteudo);
                lote.Arquivos.Add(nome);
            }
            lote.Mensagem = "Lote recebido com sucesso: " + lote.Arquivos.Count + " arquivo(s) na fila de integração";
            E.OnvioLotes[lote.Id] = lote;
            return Json(new { id = lote.Id, status = new { code = lote.Codigo, message = lote.Mensagem } }, 201);
        }

        /// <summary>Aceita XML de NF-e (NFe, nfeProc, procEventoNFe…) no namespace do portal fiscal.</summary>
        static string ConferirNFe(byte[] conteudo)
        {
            try
            {
                var doc = Util.LerXml(Encoding.UTF8.GetString(conteudo));
                if (doc.DocumentElement.NamespaceURI != Sefaz.NsNFe) return "não é um XML de NF-e (namespace " + doc.DocumentElement.NamespaceURI + ")";
                return null;
            }
            catch (XmlException e) { return "XML mal formado: " + e.Message; }
        }

        static Resposta ConsultarLote(Requisicao req, string id)
        {
            if (AcessoValido(req) == null) return Json(new { error = "invalid_token", error_description = "Bearer ausente, inválido ou vencido" }, 401);
            if (!E.OnvioLotes.TryGetValue(id, out var l)) return Json(new { error = "not_found", error_description = "Lote não encontrado" }, 404);
            return Json(new { id = l.Id, status = new { code = l.Codigo, message = l.Mensagem }, files = l.Arquivos });
        }
    }

    /// <summary>Leitor mínimo de multipart/form-data.</summary>
    public class Multipart
    {
        public string Nome, NomeArquivo, Tipo;
        public byte[] Conteudo;

        public static List<Multipart> Ler(Requisicao req)
        {
            var r = new List<Multipart>();
            byte[] corpo = req.Corpo;
            var m = Regex.Match(req.Cabecalho("Content-Type") ?? "", "boundary=\"?([^\";]+)\"?");
            string fronteira = m.Success ? m.Groups[1].Value : null;
            if (fronteira == null)
            {
                // sem boundary no cabeçalho: a primeira linha do corpo é "--<boundary>"
                var primeira = Encoding.ASCII.GetString(corpo, 0, Math.Min(corpo.Length, 200)).Split('\n')[0].TrimEnd('\r');
                if (!primeira.StartsWith("--")) return r;
                fronteira = primeira.Substring(2);
            }
            byte[] sep = Encoding.ASCII.GetBytes("--" + fronteira);
            var posicoes = new List<int>();
            for (int i = Indice(corpo, sep, 0); i >= 0; i = Indice(corpo, sep, i + sep.Length)) posicoes.Add(i);
            for (int k = 0; k + 1 < posicoes.Count; k++)
            {
                int ini = posicoes[k] + sep.Length, fim = posicoes[k + 1];
                if (ini + 1 < corpo.Length && corpo[ini] == '\r') ini += 2; else if (ini < corpo.Length && corpo[ini] == '\n') ini += 1;
                int cab = Indice(corpo, Encoding.ASCII.GetBytes("\r\n\r\n"), ini);
                int pulo = 4;
                if (cab < 0 || cab > fim) { cab = Indice(corpo, Encoding.ASCII.GetBytes("\n\n"), ini); pulo = 2; }
                if (cab < 0 || cab > fim) continue;
                string cabecalhos = Encoding.UTF8.GetString(corpo, ini, cab - ini);
                int dIni = cab + pulo, dFim = fim;
                if (dFim - 2 >= dIni && corpo[dFim - 2] == '\r' && corpo[dFim - 1] == '\n') dFim -= 2;
                else if (dFim - 1 >= dIni && corpo[dFim - 1] == '\n') dFim -= 1;
                var p = new Multipart { Conteudo = corpo.Skip(dIni).Take(dFim - dIni).ToArray() };
                var disp = Regex.Match(cabecalhos, "Content-Disposition:[^\r\n]*", RegexOptions.IgnoreCase).Value;
                var nome = Regex.Match(disp, "[^e]name=\"([^\"]*)\"");
                var arq = Regex.Match(disp, "filename=\"([^\"]*)\"");
                p.Nome = nome.Success ? nome.Groups[1].Value : null;
                p.NomeArquivo = arq.Success ? arq.Groups[1].Value : null;
                p.Tipo = Regex.Match(cabecalhos, "Content-Type:\\s*([^\r\n]*)", RegexOptions.IgnoreCase).Groups[1].Value;
                r.Add(p);
            }
            return r;
        }

        static int Indice(byte[] dados, byte[] padrao, int inicio)
        {
            for (int i = inicio; i <= dados.Length - padrao.Length; i++)
            {
                int j = 0;
                while (j < padrao.Length && dados[i + j] == padrao[j]) j++;
                if (j == padrao.Length) return i;
            }
            return -1;
        }
    }
}
