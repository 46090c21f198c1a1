// Stand-in da biblioteca NFe_Util_2G: certificado digital (repositório X509 CurrentUser "My"), assinatura XML-DSig
// envelopada (RSA-SHA1, C14N, X509Certificate no KeyInfo), verificação da assinatura e validação do XML da NF-e
// (sem os schemas oficiais: forma, namespace, Id com chave e DV, grupos obrigatórios, versão).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace NFe_Util_2G
{
    public partial class Util
    {
        /// <summary>
        /// Certificate lookup, XML signing, signature checking and NF-e layout checks all run on
        /// local code only. Certificate lookup picks among the current user's certificates that
        /// have a private key: an exact common-name match comes first, then a subject substring,
        /// with the latest expiry winning; if nothing matches and only one certificate exists, that
        /// one is used. Both the certificate-data call and the signing call rely on this lookup. On
        /// failure, signing hands back the input text unchanged, with a 53xx code. Layout
        /// validation runs its checks in a fixed order and reports only the first one that fails.
        /// </summary>
        const string NsDsig = "http://www.w3.org/2000/09/xmldsig#";

        #region Certificado
        // CN do assunto (ex.: "EMPRESA TESTE LTDA:11222333000181").
        static string NomeComum(X509Certificate2 c)
        {
            string cn = c.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(cn) ? c.Subject : cn;
        }

        static List<X509Certificate2> CertificadosComChave()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                return store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
            }
            catch
            {
                return new List<X509Certificate2>();
            }
            finally
            {
                store.Close();
            }
        }

        // Procura pelo nome (CN igual, ou assunto que contém o nome). Sem nome, ou nome não achado, usa o único
        // certificado com chave privada, se houver só um.
        static X509Certificate2 AchaCertificado(string nome, out string erro)
        {
            erro = null;
            var todos = CertificadosComChave();
            if (todos.Count == 0)
            {
                erro = "Nenhum certificado digital com chave privada no repositório do usuário (CurrentUser\\My).";
                return null;
            }
            if (!string.IsNullOrWhiteSpace(nome))
            {
                string n = nome.Trim();
                var achados = todos.Where(c => string.Equals(NomeComum(c), n, StringComparison.OrdinalIgnoreCase)).ToList();
                if (achados.Count == 0)
                    achados = todos.Where(c => c.Subject.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (achados.Count > 0)
                    return achados.OrderByDescending(c => c.NotAfter).First();
            }
            if (todos.Count == 1) return todos[0];
            erro = string.IsNullOrWhiteSpace(nome)
                ? "Nenhum certificado informado e há " + todos.Count + " certificados instalados; informe o nome do certificado."
                : "Certificado '" + nome + "' não encontrado no repositório do usuário.";
            return null;
        }

        /// <summary>Dados do certificado: 1 nome (entrada/saída), 2 mensagem, 3 titular, 4 CNPJ/CPF, 5 número de série,
        /// 6 emissor, 7 início e 8 fim da validade (dd/MM/yyyy HH:mm:ss). Devolve 6000 quando acha; 6004 ou mais em erro.</summary>
        public int PegaDadosCertificado(ref string nome, ref string mensagem, ref string titular, ref string cnpj, ref string numeroSerie,
            ref string emissor, ref string validadeInicio, ref string validadeFim)
        {
            string erro;
            X509Certificate2 c = AchaCertificado(nome, out erro);
            if (c == null)
            {
                mensagem = erro;
                titular = cnpj = numeroSerie = emissor = validadeInicio = validadeFim = "";
                return CertificadosComChave().Count == 0 ? 6004 : 6005;
            }
            string cn = NomeComum(c);
            int p = cn.LastIndexOf(':');
            nome = cn;
            titular = p > 0 ? cn.Substring(0, p) : cn;
            cnpj = p > 0 ? Dig(cn.Substring(p + 1)) : "";
            numeroSerie = c.SerialNumber;
            emissor = c.GetNameInfo(X509NameType.SimpleName, true);
            if (string.IsNullOrEmpty(emissor)) emissor = c.Issuer;
            validadeInicio = c.NotBefore.ToString("dd/MM/yyyy HH:mm:ss", Inv);
            validadeFim = c.NotAfter.ToString("dd/MM/yyyy HH:mm:ss", Inv);
            if (c.NotAfter < DateTime.Now)
            {
                mensagem = "Certificado '" + cn + "' vencido em " + validadeFim + ".";
                return 6006;
            }
            mensagem = "Certificado '" + cn + "' válido até " + validadeFim + ".";
            return 6000;
        }
        #endregion

        #region Assinatura
        // Assina o elemento (referência ao seu Id) e põe a Signature como último filho do pai dele.
        static void AssinaElemento(XmlDocument doc, XmlElement elemento, X509Certificate2 cert)
        {
            string id = elemento.GetAttribute("Id");
            if (id.Length == 0) throw new InvalidOperationException("O elemento <" + elemento.LocalName + "> não tem o atributo Id.");
            XmlNode pai = elemento.ParentNode;
            foreach (XmlNode s in pai.ChildNodes.Cast<XmlNode>().Where(n => n.LocalName == "Signature" && n.NamespaceURI == NsDsig).ToList())
                pai.RemoveChild(s);
            var assinado = new SignedXml(doc) { SigningKey = cert.PrivateKey };
            assinado.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            assinado.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            var referencia = new Reference("#" + id) { DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1" };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinado.AddReference(referencia);
            var info = new KeyInfo();
            info.AddClause(new KeyInfoX509Data(cert));
            assinado.KeyInfo = info;
            assinado.ComputeSignature();
            pai.AppendChild(doc.ImportNode(assinado.GetXml(), true));
        }

        static XmlDocument CarregaXml(string xml)
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(xml.Trim());
            return doc;
        }

        /// <summary>Assina o elemento indicado (ex.: "infNFe") com o certificado de nome dado. out 4: 5300 = OK.</summary>
        public string Assinar(string xml, string elemento, string nomeCertificado, out int resultado, out string mensagem)
        {
            string erro;
            X509Certificate2 cert = AchaCertificado(nomeCertificado, out erro);
            if (cert == null)
            {
                resultado = 5302;
                mensagem = erro;
                return xml;
            }
            XmlDocument doc;
            try
            {
                doc = CarregaXml(xml);
            }
            catch (XmlException ex)
            {
                resultado = 5303;
                mensagem = "XML mal formado: " + ex.Message;
                return xml;
            }
            XmlElement alvo = doc.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == elemento);
            if (alvo == null)
            {
                resultado = 5304;
                mensagem = "Elemento <" + elemento + "> não encontrado no XML.";
                return xml;
            }
            try
            {
                AssinaElemento(doc, alvo, cert);
            }
            catch (Exception ex)
            {
                resultado = 5305;
                mensagem = "Falha ao assinar: " + ex.Message;
                return xml;
            }
            resultado = 5300;
            mensagem = "XML assinado com o certificado '" + NomeComum(cert) + "'.";
            return Declaracao + doc.DocumentElement.OuterXml;
        }

        // Verifica a assinatura que está no pai do elemento assinado; devolve null quando confere, senão o motivo.
        static string ConfereAssinatura(XmlDocument doc, XmlElement assinatura, out SignedXml assinado)
        {
            assinado = new SignedXml(doc);
            assinado.LoadXml(assinatura);
            var x509 = assinado.KeyInfo.Cast<KeyInfoClause>().OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            if (x509 == null) return "A assinatura não traz o certificado (X509Certificate).";
            if (assinado.SignedInfo.References.Count != 1) return "A assinatura deve ter uma só referência.";
            string uri = ((Reference)assinado.SignedInfo.References[0]).Uri ?? "";
            if (!uri.StartsWith("#")) return "Referência da assinatura inválida: '" + uri + "'.";
            XmlElement alvo = doc.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id") == uri.Substring(1));
            if (alvo == null || alvo.ParentNode != assinatura.ParentNode) return "O elemento referenciado (" + uri + ") não é irmão da assinatura.";
            return assinado.CheckSignature(x509, true) ? null : "Assinatura inválida: o conteúdo foi alterado depois de assinado ou a assinatura não confere.";
        }

        /// <summary>Verifica a assinatura do XML. 5801 = assinatura válida. refs: 2 mensagem, 3 SignatureMethod, 4 DigestMethod,
        /// 5 DigestValue, 6 SignatureValue, 7 assunto do certificado, 8 código do erro.</summary>
        public int ValidaAssinatura(string xml, ref string mensagem, ref string metodoAssinatura, ref string metodoDigest, ref string digestValue,
            ref string signatureValue, ref string certificado, ref string codigoErro)
        {
            try
            {
                XmlDocument doc = CarregaXml(xml);
                XmlElement sig = doc.GetElementsByTagName("Signature", NsDsig).Cast<XmlElement>().FirstOrDefault();
                if (sig == null)
                {
                    mensagem = "O XML não tem assinatura (<Signature>).";
                    codigoErro = "5802";
                    return 5802;
                }
                SignedXml assinado;
                string erro = ConfereAssinatura(doc, sig, out assinado);
                metodoAssinatura = assinado.SignedInfo.SignatureMethod;
                var r = (Reference)assinado.SignedInfo.References[0];
                metodoDigest = r.DigestMethod;
                digestValue = Convert.ToBase64String(r.DigestValue ?? new byte[0]);
                signatureValue = Convert.ToBase64String(assinado.SignatureValue ?? new byte[0]);
                var x509 = assinado.KeyInfo.Cast<KeyInfoClause>().OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                certificado = x509 == null ? "" : x509.Subject;
                if (erro != null)
                {
                    mensagem = erro;
                    codigoErro = "5803";
                    return 5803;
                }
                mensagem = "Assinatura válida.";
                codigoErro = "";
                return 5801;
            }
            catch (Exception ex)
            {
                mensagem = "Não foi possível verificar a assinatura: " + ex.Message;
                codigoErro = "5804";
                return 5804;
            }
        }
        #endregion

        #region Validação do XML
        /// <summary>Valida o XML da NF-e contra o que o leiaute exige (sem os schemas oficiais). Código do schema: 19 = 2.00,
        /// 52 = 3.10, 68 = 4.00, 1 = 1.10. Devolve 5500 quando válido; acima de 5501 quando não (out 3 mensagem, 4 número, 5 onde).</summary>
        public int ValidaXML(string xml, int codigoSchema, out string mensagem, out int numeroErro, out string origem)
        {
            origem = "";
            XmlDocument doc;
            try
            {
                doc = CarregaXml(xml);
            }
            catch (XmlException ex)
            {
                mensagem = "XML mal formado: " + ex.Message;
                numeroErro = 5502;
                origem = "linha " + ex.LineNumber + ", posição " + ex.LinePosition;
                return numeroErro;
            }
            string versaoEsperada = codigoSchema == 19 ? "2.00" : codigoSchema == 52 ? "3.10" : codigoSchema == 68 ? "4.00" : codigoSchema == 1 ? "1.10" : null;
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("n", NsNFe);
            XmlElement nfe = doc.DocumentElement.LocalName == "NFe" ? doc.DocumentElement : (XmlElement)doc.SelectSingleNode("//n:NFe", ns);
            XmlElement inf = nfe == null ? null : (XmlElement)nfe.SelectSingleNode("n:infNFe", ns);
            Func<string, string> v = caminho => inf?.SelectSingleNode(caminho, ns)?.InnerText ?? "";
            string id = inf?.GetAttribute("Id") ?? "";
            string chave = id.StartsWith("NFe") ? id.Substring(3) : "";
            string mod = v("n:ide/n:mod");
            string erro = null;
            numeroErro = 0;
            if (versaoEsperada == null) { erro = "Código de schema desconhecido: " + codigoSchema + "."; numeroErro = 5503; }
            else if (nfe == null || doc.DocumentElement.NamespaceURI != NsNFe) { erro = "O elemento <NFe> no namespace " + NsNFe + " não foi encontrado."; numeroErro = 5504; origem = doc.DocumentElement.Name; }
            else if (inf == null) { erro = "O elemento <infNFe> não foi encontrado."; numeroErro = 5505; origem = "NFe"; }
            else if (chave.Length != 44 || Dig(chave) != chave) { erro = "Id do infNFe inválido: '" + id + "' (deve ser 'NFe' + 44 dígitos)."; numeroErro = 5506; origem = "infNFe/@Id"; }
            else if (DigitoModulo11(chave.Substring(0, 43)) != chave[43] - '0') { erro = "Dígito verificador da chave de acesso inválido: " + chave + "."; numeroErro = 5507; origem = "infNFe/@Id"; }
            else if (inf.GetAttribute("versao") != versaoEsperada) { erro = "Versão do leiaute " + inf.GetAttribute("versao") + " diferente da versão do schema (" + versaoEsperada + ")."; numeroErro = 5508; origem = "infNFe/@versao"; }
            else
            {
                var obrigatorios = new List<string> { "ide", "emit", "det", "total", "transp" };
                if (mod != "65") obrigatorios.Insert(2, "dest");
                string falta = obrigatorios.FirstOrDefault(g => inf.SelectSingleNode("n:" + g, ns) == null);
                if (falta != null) { erro = "Grupo obrigatório <" + falta + "> ausente."; numeroErro = 5509; origem = "infNFe/" + falta; }
                else if (v("n:ide/n:cDV") != chave.Substring(43)) { erro = "cDV do ide (" + v("n:ide/n:cDV") + ") difere do dígito da chave (" + chave.Substring(43) + ")."; numeroErro = 5510; origem = "ide/cDV"; }
                else if (v("n:ide/n:nNF").PadLeft(9, '0') != chave.Substring(25, 9) || mod != chave.Substring(20, 2) || v("n:ide/n:cUF") != chave.Substring(0, 2))
                { erro = "cUF/mod/nNF do ide não conferem com a chave de acesso " + chave + "."; numeroErro = 5511; origem = "ide"; }
                else
                {
                    string vazio = inf.SelectNodes(".//*", ns).Cast<XmlElement>().Where(e => !e.HasChildNodes && e.LocalName != "IE" && e.LocalName != "cEAN" && e.LocalName != "cEANTrib")
                        .Select(e => e.LocalName).FirstOrDefault();
                    if (vazio != null) { erro = "Elemento <" + vazio + "> sem conteúdo."; numeroErro = 5512; origem = vazio; }
                }
            }
            if (erro != null)
            {
                mensagem = erro;
                return numeroErro;
            }
            mensagem = "XML válido (leiaute " + versaoEsperada + ", chave " + chave + ").";
            return 5500;
        }
        #endregion
    }
}
