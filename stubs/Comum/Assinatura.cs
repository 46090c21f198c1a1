// Stand-in: parte comum dos substitutos das bibliotecas fiscais CTe_Util e NFSe_Util (ligada aos dois
// projetos): certificado do repositório X509 "My" do usuário, assinatura XML-DSig envelopada
// (RSA-SHA1, C14N, X509Certificate no KeyInfo), envio HTTP POST da mensagem ao servidor stand-in e
// leitura de valores das respostas.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

internal static class Assinatura
{
    /// <summary>Certificado pelo nome (CN ou parte do Subject); se o nome for vazio ou não achado e
    /// houver um só certificado com chave privada, usa esse. Devolve null se não houver.</summary>
    internal static X509Certificate2 Certificado(string nome)
    {
        var repositorio = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        repositorio.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        try
        {
            var todos = repositorio.Certificates.Cast<X509Certificate2>().ToList();
            if (!string.IsNullOrWhiteSpace(nome))
            {
                var achado = todos.FirstOrDefault(c => c.GetNameInfo(X509NameType.SimpleName, false) == nome.Trim())
                             ?? todos.FirstOrDefault(c => c.Subject.IndexOf(nome.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (achado != null) return achado;
            }
            var comChave = todos.Where(c => c.HasPrivateKey).ToList();
            return comChave.Count == 1 ? comChave[0] : null;
        }
        finally { repositorio.Close(); }
    }

    /// <summary>Assina o elemento 'alvo' (pelo atributo Id) e põe a Signature como último filho de 'destino'.</summary>
    internal static void Assinar(XmlElement alvo, XmlElement destino, X509Certificate2 certificado)
    {
        var doc = alvo.OwnerDocument;
        var assinador = new SignedXml(doc) { SigningKey = certificado.GetRSAPrivateKey() ?? certificado.PrivateKey };
        assinador.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        assinador.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        var referencia = new Reference("#" + alvo.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        referencia.AddTransform(new XmlDsigC14NTransform());
        assinador.AddReference(referencia);
        var info = new KeyInfo();
        info.AddClause(new KeyInfoX509Data(certificado));
        assinador.KeyInfo = info;
        assinador.ComputeSignature();
        destino.AppendChild(doc.ImportNode(assinador.GetXml(), true));
    }

    internal static XmlDocument Ler(string xml)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        doc.LoadXml(xml);
        return doc;
    }

    /// <summary>Endereço do serviço: appSetting 'chave' (ou o padrão) + serviço.</summary>
    internal static string Url(string chave, string padrao, string servico)
    {
        string baseUrl = ConfigurationManager.AppSettings[chave];
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = padrao;
        return baseUrl.TrimEnd('/') + "/" + servico;
    }

    /// <summary>POST do XML (UTF-8, text/xml); devolve o corpo da resposta (também em status de erro).</summary>
    internal static string Enviar(string url, string xml, string proxy, string usuario, string senha)
    {
        var requisicao = (HttpWebRequest)WebRequest.Create(url);
        requisicao.Method = "POST";
        requisicao.ContentType = "text/xml; charset=utf-8";
        requisicao.Timeout = 60000;
        requisicao.Proxy = string.IsNullOrWhiteSpace(proxy) ? null
            : new WebProxy(proxy) { Credentials = new NetworkCredential(usuario ?? "", senha ?? "") };
        byte[] corpo = new UTF8Encoding(false).GetBytes(xml);
        requisicao.ContentLength = corpo.Length;
        using (var s = requisicao.GetRequestStream()) s.Write(corpo, 0, corpo.Length);
        WebResponse resposta;
        try { resposta = requisicao.GetResponse(); }
        catch (WebException e) when (e.Response != null) { resposta = e.Response; }
        using (resposta)
        using (var leitor = new StreamReader(resposta.GetResponseStream(), Encoding.UTF8))
            return leitor.ReadToEnd();
    }

    /// <summary>Primeiro elemento descendente com esse nome local (qualquer namespace), ou null.</summary>
    internal static XmlElement Elemento(XmlNode raiz, string nome) =>
        raiz == null ? null : (XmlElement)raiz.SelectSingleNode(".//*[local-name()='" + nome + "']");

    internal static string Valor(XmlNode raiz, string nome) => Elemento(raiz, nome)?.InnerText.Trim() ?? "";

    /// <summary>Texto escapado para conteúdo de elemento XML.</summary>
    internal static string Esc(string s) =>
        (s ?? "").Trim().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
