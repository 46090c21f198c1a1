// Stand-in (servidores externos): utilidades comuns — dígito da chave de acesso (módulo 11),
// CNPJ, leitura de XML por nome e namespace, e a conferência da assinatura XML-DSig recebida.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Servidores
{
    public static class Util
    {
        public const string NsDsig = "http://www.w3.org/2000/09/xmldsig#";

        public static NameValueCollection LerFormulario(string texto)
        {
            var r = new NameValueCollection();
            if (string.IsNullOrEmpty(texto)) return r;
            foreach (var par in texto.Split('&'))
            {
                if (par.Length == 0) continue;
                int i = par.IndexOf('=');
                string k = i < 0 ? par : par.Substring(0, i), v = i < 0 ? "" : par.Substring(i + 1);
                r.Add(Uri.UnescapeDataString(k.Replace('+', ' ')), Uri.UnescapeDataString(v.Replace('+', ' ')));
            }
            return r;
        }

        /// <summary>Dígito verificador (módulo 11, pesos 2..9 da direita) das 43 primeiras posições da chave.</summary>
        public static int DigitoChave(string chave43)
        {
            int soma = 0, peso = 2;
            for (int i = chave43.Length - 1; i >= 0; i--)
            {
                soma += (chave43[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int dv = 11 - soma % 11;
            return dv >= 10 ? 0 : dv;
        }

        public static bool ChaveBemFormada(string chave) => chave != null && Regex.IsMatch(chave, "^[0-9]{44}$");
        public static bool DigitoConfere(string chave) => ChaveBemFormada(chave) && DigitoChave(chave.Substring(0, 43)) == chave[43] - '0';

        public static bool CnpjValido(string cnpj)
        {
            if (cnpj == null || !Regex.IsMatch(cnpj, "^[0-9]{14}$") || cnpj.Distinct().Count() == 1) return false;
            int[] p1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 }, p2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int d(int[] p) { int s = 0; for (int i = 0; i < p.Length; i++) s += (cnpj[i] - '0') * p[i]; int r = s % 11; return r < 2 ? 0 : 11 - r; }
            return d(p1) == cnpj[12] - '0' && d(p2) == cnpj[13] - '0';
        }

        public static string SoDigitos(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        public static XmlDocument LerXml(string texto)
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(texto.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'));
            return doc;
        }

        /// <summary>Primeiro filho (direto) com esse nome local e namespace.</summary>
        public static XmlElement Filho(XmlNode pai, string nome, string ns) =>
            pai?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nome && e.NamespaceURI == ns);

        public static XmlElement[] Filhos(XmlNode pai, string nome, string ns) =>
            pai?.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == nome && e.NamespaceURI == ns).ToArray() ?? new XmlElement[0];

        /// <summary>Texto de um caminho de filhos diretos, ex.: Texto(ide, ns, "cUF").</summary>
        public static string Texto(XmlNode pai, string ns, params string[] caminho)
        {
            XmlNode n = pai;
            foreach (var c in caminho) { n = Filho(n, c, ns); if (n == null) return null; }
            return n.InnerText.Trim();
        }

        /// <summary>Primeiro descendente com esse nome local e namespace.</summary>
        public static XmlElement Descendente(XmlNode pai, string nome, string ns) =>
            pai is XmlDocument d ? d.GetElementsByTagName(nome, ns).OfType<XmlElement>().FirstOrDefault()
                                 : ((XmlElement)pai).GetElementsByTagName(nome, ns).OfType<XmlElement>().FirstOrDefault();

        public static string Sha1Hex(string texto)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(texto)).Select(b => b.ToString("X2")));
        }

        public static string NovoId() => Guid.NewGuid().ToString("N");

        /// <summary>CNPJ que o certificado carrega: ICP-Brasil guarda em "NOME:CNPJ" no CN (o de teste também).</summary>
        public static string CnpjDoCertificado(X509Certificate2 cert)
        {
            if (cert == null) return null;
            var cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            var m = Regex.Match(cn, ":([0-9]{14})$");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static string TitularDoCertificado(X509Certificate2 cert)
        {
            if (cert == null) return null;
            var cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            int i = cn.LastIndexOf(':');
            return i > 0 ? cn.Substring(0, i) : cn;
        }
    }

    /// <summary>Resultado da conferência de uma assinatura XML-DSig.</summary>
    public class Assinatura
    {
        public bool Presente, Valida;
        public string Erro, DigestValue, Referencia;
        public X509Certificate2 Certificado;

        /// <summary>
        /// Confere a assinatura envelopada de <paramref name="elemento"/> (ds:Signature filha dele) que deve
        /// referenciar o Id <paramref name="idEsperado"/>. O elemento é conferido isolado, como o documento
        /// que foi assinado antes de ir para o lote. Usa o certificado do KeyInfo, sem cadeia (teste).
        /// </summary>
        public static Assinatura Conferir(XmlElement elemento, string idEsperado)
        {
            var doc = Util.LerXml(elemento.OuterXml);
            return Conferir(doc, Util.Filho(doc.DocumentElement, "Signature", Util.NsDsig), idEsperado);
        }

        /// <summary>Confere a assinatura <paramref name="sig"/> no próprio documento em que está.</summary>
        public static Assinatura Conferir(XmlDocument doc, XmlElement sig, string idEsperado)
        {
            var r = new Assinatura();
            try
            {
                if (sig == null) { r.Erro = "Assinatura ausente"; return r; }
                r.Presente = true;
                var sx = new SignedXml(doc);
                sx.LoadXml(sig);
                if (sx.SignedInfo.References.Count != 1) { r.Erro = "A assinatura deve ter uma só referência"; return r; }
                var referencia = (Reference)sx.SignedInfo.References[0];
                r.Referencia = referencia.Uri;
                r.DigestValue = referencia.DigestValue == null ? null : Convert.ToBase64String(referencia.DigestValue);
                if (idEsperado != null && referencia.Uri != "#" + idEsperado)
                { r.Erro = "A referência da assinatura (" + referencia.Uri + ") não é o Id #" + idEsperado; return r; }
                foreach (var clausula in sx.KeyInfo.OfType<KeyInfoX509Data>())
                    foreach (var c in clausula.Certificates.OfType<X509Certificate>())
                    { r.Certificado = new X509Certificate2(c); break; }
                if (r.Certificado == null) { r.Erro = "Certificado ausente do KeyInfo"; return r; }
                r.Valida = sx.CheckSignature(r.Certificado, true);
                if (!r.Valida) r.Erro = "Assinatura difere do calculado";
            }
            catch (Exception e)
            {
                r.Erro = "Assinatura inválida: " + e.Message;
                r.Valida = false;
            }
            return r;
        }
    }
}
