// Stand-in da biblioteca NFe_Util_2G: geraPdfDANFE. No lugar do renderizador do DANFE, escreve um PDF 1.4 simples
// (uma página de texto) com os dados lidos do XML da NF-e/nfeProc: chave, número/série, emissão, emitente,
// destinatário, itens, total e protocolo. Caminho: parâmetros [ARQUIVO=...][PASTA=...].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace NFe_Util_2G
{
    public partial class Util
    {
        /// <summary>Gera o PDF do DANFE do XML (arg 1) no arquivo dos parâmetros (arg 8: [ARQUIVO=...][PASTA=...]).
        /// ref 9 = mensagem. Devolve 0 quando gera, 1 em erro.</summary>
        public int geraPdfDANFE(string xml, string logotipo, string mensagem, string imprimeIcmsSt, string salvarArquivo, string salvarLogotipo,
            string formato, string parametros, ref string retorno)
        {
            string arquivo = Regex.Match(parametros ?? "", @"\[ARQUIVO=([^\]]*)\]").Groups[1].Value.Trim();
            string pasta = Regex.Match(parametros ?? "", @"\[PASTA=([^\]]*)\]").Groups[1].Value.Trim();
            if (arquivo == "")
            {
                retorno = "Parâmetro [ARQUIVO=...] não informado.";
                return 1;
            }
            XmlDocument doc;
            try
            {
                doc = CarregaXml(xml ?? "");
            }
            catch (Exception ex)
            {
                retorno = "XML da NF-e inválido: " + ex.Message;
                return 1;
            }
            Func<XmlNode, string, string> v = (raiz, nome) =>
                raiz == null ? "" : ((raiz as XmlDocument)?.GetElementsByTagName(nome) ?? ((XmlElement)raiz).GetElementsByTagName(nome)).Cast<XmlNode>().FirstOrDefault()?.InnerText ?? "";
            XmlNode inf = doc.GetElementsByTagName("infNFe").Cast<XmlNode>().FirstOrDefault();
            if (inf == null)
            {
                retorno = "O XML não contém uma NF-e (infNFe).";
                return 1;
            }
            XmlNode emit = doc.GetElementsByTagName("emit").Cast<XmlNode>().FirstOrDefault();
            XmlNode dest = doc.GetElementsByTagName("dest").Cast<XmlNode>().FirstOrDefault();
            XmlNode prot = doc.GetElementsByTagName("infProt").Cast<XmlNode>().FirstOrDefault();
            string chave = ((XmlElement)inf).GetAttribute("Id").Replace("NFe", "");
            var linhas = new List<string>
            {
                "DANFE - Documento Auxiliar da Nota Fiscal Eletronica",
                "",
                "Chave de acesso: " + chave,
                "NF-e n. " + v(inf, "nNF") + "  Serie " + v(inf, "serie") + "  Emissao: " + (v(inf, "dhEmi") + v(inf, "dEmi")),
                "Natureza da operacao: " + v(inf, "natOp"),
                "",
                "Emitente: " + v(emit, "xNome") + "  CNPJ/CPF: " + v(emit, "CNPJ") + v(emit, "CPF") + "  IE: " + v(emit, "IE"),
                "  " + v(emit, "xLgr") + ", " + v(emit, "nro") + " - " + v(emit, "xBairro") + " - " + v(emit, "xMun") + "/" + v(emit, "UF"),
                "Destinatario: " + v(dest, "xNome") + "  CNPJ/CPF: " + v(dest, "CNPJ") + v(dest, "CPF") + v(dest, "idEstrangeiro"),
                "  " + v(dest, "xLgr") + ", " + v(dest, "nro") + " - " + v(dest, "xBairro") + " - " + v(dest, "xMun") + "/" + v(dest, "UF"),
                "",
                "Itens:"
            };
            foreach (XmlElement det in doc.GetElementsByTagName("det").Cast<XmlElement>())
                linhas.Add("  " + det.GetAttribute("nItem") + ". " + v(det, "cProd") + " " + v(det, "xProd") + "  " + v(det, "qCom") + " " + v(det, "uCom")
                    + " x " + v(det, "vUnCom") + " = " + v(det, "vProd"));
            XmlNode tot = doc.GetElementsByTagName("ICMSTot").Cast<XmlNode>().FirstOrDefault();
            linhas.Add("");
            linhas.Add("Base ICMS: " + v(tot, "vBC") + "  ICMS: " + v(tot, "vICMS") + "  IPI: " + v(tot, "vIPI") + "  Frete: " + v(tot, "vFrete"));
            linhas.Add("Valor total da nota: " + v(tot, "vNF"));
            linhas.Add("");
            linhas.Add(prot == null ? "Sem protocolo de autorizacao." : "Protocolo de autorizacao: " + v(prot, "nProt") + "  " + v(prot, "dhRecbto")
                + "  (" + v(prot, "cStat") + " " + v(prot, "xMotivo") + ")");
            if (v(inf, "tpAmb") == "2") linhas.Add("EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL");

            string caminho = pasta == "" ? arquivo : Path.Combine(pasta.Replace('\\', Path.DirectorySeparatorChar), arquivo);
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(caminho));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The output is one A4 page of plain Helvetica text, with no boxed layout and no
                // Code-128 barcode of the access key, which a DANFE as the NF-e standard defines
                // it carries. Text starts at y 800 with 14-point leading and there is no second
                // page, so after about 57 lines the items and totals fall below the page. The
                // logotipo, mensagem, imprimeIcmsSt, salvarArquivo, salvarLogotipo and formato
                // arguments are not read here.
                File.WriteAllBytes(caminho, PdfTexto(linhas));
            }
            catch (Exception ex)
            {
                retorno = "Não foi possível gravar o PDF " + caminho + ": " + ex.Message;
                return 1;
            }
            retorno = "DANFE gerado em " + caminho + ".";
            return 0;
        }

        // PDF 1.4 mínimo: catálogo, páginas, uma página A4, o conteúdo (texto em Helvetica) e a fonte; xref com os deslocamentos.
        static byte[] PdfTexto(IList<string> linhas)
        {
            Encoding latin = Encoding.GetEncoding(28591);
            var conteudo = new StringBuilder("BT /F1 10 Tf 40 800 Td 14 TL\n");
            foreach (string l in linhas)
                conteudo.Append("(").Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            conteudo.Append("ET\n");
            byte[] stream = latin.GetBytes(conteudo.ToString());
            var objetos = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            var saida = new MemoryStream();
            Action<string> escreve = t => { byte[] b = latin.GetBytes(t); saida.Write(b, 0, b.Length); };
            escreve("%PDF-1.4\n%\xe2\xe3\xcf\xd3\n");
            var posicoes = new List<long>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(saida.Position);
                escreve((i + 1) + " 0 obj\n");
                if (objetos[i] != null) escreve(objetos[i] + "\n");
                else
                {
                    escreve("<< /Length " + stream.Length + " >>\nstream\n");
                    saida.Write(stream, 0, stream.Length);
                    escreve("endstream\n");
                }
                escreve("endobj\n");
            }
            long xref = saida.Position;
            escreve("xref\n0 " + (objetos.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long p in posicoes) escreve(p.ToString("0000000000") + " 00000 n \n");
            escreve("trailer\n<< /Size " + (objetos.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return saida.ToArray();
        }
    }
}
