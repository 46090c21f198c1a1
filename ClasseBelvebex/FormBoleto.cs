// Classe própria do projeto (ausente do código original), escrita de novo: Belvebex.FormBoleto, gerador
// do boleto bancário de uma nota fiscal. ImprimeBackground() lê do banco a nota, o pagador, o beneficiário,
// a conta escolhida (cont_conta_banco) e os títulos (parcelas) da nota, calcula nosso número, código de
// barras e linha digitável (CodigoBoleto) e grava em localPDF um PDF com um boleto por título (PdfSimples).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Belvebex
{
    /// <summary>
    /// Works without being shown: the caller fills the public fields and calls ImprimeBackground,
    /// which queries the database, builds one Boleto per title and writes them as pages of a single
    /// PDF.
    /// </summary>
    public class FormBoleto : Form
    {
        /// <summary>No emissor de CT-e OS o documento é o conhecimento (coml_cteos): pagador = tomador.</summary>
        public bool conhecimento;
        /// <summary>
        /// With _empresa and _filialConta, picks the cont_conta_banco row by its codigo; the
        /// company, note and titles use _filial instead, so the account may belong to another
        /// branch.
        /// </summary>
        public int _contaCorrente;
        public int _filialConta;
        public int _empresa;
        public int _filial;
        public string Sessao = "";
        public string _codigoUsuario = "";
        public string StringConexao = "";
        public string tituloPrograma = "";
        public string _notaFiscal = "";
        public string _serienotaFiscal = "";
        /// <summary>
        /// When true the PDF is only written; when false it is also opened through the shell
        /// afterwards.
        /// </summary>
        public bool gerarPDF;
        public string localPDF = "";
        public string _loteBoleto = "";

        /// <summary>
        /// Every query goes through this one instance, which opens and closes a new connection per
        /// call.
        /// </summary>
        private readonly global::ClasseBelvebex.ClasseBelvebex Classe = new global::ClasseBelvebex.ClasseBelvebex();
        /// <summary>
        /// Formats amounts with "N2" in pt-BR style, so 1234.5 prints as "1.234,50".
        /// </summary>
        private static readonly CultureInfo Brasil = new CultureInfo("pt-BR");

        // Códigos ITF (Interleaved 2 of 5) dos algarismos: 1 = barra/espaço largo.
        private static readonly string[] Itf = { "00110", "10001", "01001", "11000", "00101", "10100", "01100", "00011", "10010", "01010" };

        public FormBoleto()
        {
            Text = "Impressão de boletos";
            ShowInTaskbar = false;
        }

        /// <summary>Gera o PDF dos boletos da nota _notaFiscal/_serienotaFiscal em localPDF.</summary>
        public void ImprimeBackground()
        {
            // Strips blanks and surrounding double quotes, so a path passed with its quotes still
            // works.
            string arquivo = (localPDF ?? "").Trim().Trim('"');
            try
            {
                // All titles are computed before anything is written, so a failure in any of them
                // writes no file.
                List<Boleto> boletos = MontaBoletos();
                if (boletos.Count == 0)
                {
                    Aviso("A nota fiscal " + _notaFiscal + " série " + _serienotaFiscal + " não possui títulos para gerar boleto.");
                    return;
                }
                string pasta = Path.GetDirectoryName(arquivo);
                if (!string.IsNullOrEmpty(pasta))
                    Directory.CreateDirectory(pasta);
                GravaPdf(boletos, arquivo);
            }
            catch (Exception ex)
            {
                // Missing rows, bad numbers or dates, SQL errors and PDF write failures all end
                // here as a warning; nothing propagates to the caller.
                Aviso("Não foi possível gerar o boleto da nota fiscal " + _notaFiscal + " série " + _serienotaFiscal + ": " + ex.Message);
                return;
            }

            if (!gerarPDF)
            {
                // UseShellExecute is needed to open a document through its associated program
                // instead of running it as an executable.
                try { Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true }); }
                catch (Exception ex) { Aviso("Boleto gravado em " + arquivo + ", mas não foi possível abri-lo: " + ex.Message); }
            }
        }

        /// <summary>
        /// Everything one page needs, already computed from one title.
        /// </summary>
        private class Boleto
        {
            public string Banco, Beneficiario, CnpjBeneficiario, AgenciaConta, Carteira;
            public string Pagador, CpfCnpjPagador, Documento, NossoNumero, CodigoBarras, LinhaDigitavel;
            public DateTime Emissao, Vencimento;
            public decimal Valor;
        }

        /// <summary>
        /// Throws with a readable message when the account, company, note or bank code is missing;
        /// no titles is not an error here and yields an empty list.
        /// </summary>
        private List<Boleto> MontaBoletos()
        {
            // A non-numeric note number throws FormatException, which reaches the warning in
            // ImprimeBackground.
            int nota = int.Parse(_notaFiscal.Trim());
            // Doubling single quotes keeps a series containing an apostrophe inside its SQL string
            // literal.
            string serie = _serienotaFiscal.Trim().Replace("'", "''");

            DataTable conta = Consulta("select cnb, agencia, conta, carteira, convenio from cont_conta_banco" +
                                       " where empresa = " + _empresa + " and filial = " + _filialConta + " and codigo = " + _contaCorrente);
            if (conta.Rows.Count == 0)
                throw new Exception("conta " + _contaCorrente + " (filial " + _filialConta + ") não encontrada em cont_conta_banco.");
            DataTable empresa = Consulta("select razao_social, cnpj from sist_empresa where empresa = " + _empresa + " and filial = " + _filial);
            if (empresa.Rows.Count == 0)
                throw new Exception("empresa " + _empresa + "/" + _filial + " não encontrada.");
            // For a conhecimento the note table, title table, key column and payer column (tomador
            // instead of cliente) all change; the query shapes are otherwise the same.
            bool cte = conhecimento;
            DataTable dadosNota = Consulta(cte
                ? "select c.nome, c.cpf_cnpj, to_char(n.data_emissao,'DD/MM/YYYY') emissao from coml_cteos n, sist_correntista c" +
                  " where c.codigo = n.tomador and n.empresa = " + _empresa + " and n.filial = " + _filial +
                  " and n.conhecimento = " + nota + " and n.serie = '" + serie + "'"
                : "select c.nome, c.cpf_cnpj, to_char(n.emissao,'DD/MM/YYYY') emissao from coml_nota n, sist_correntista c" +
                  " where c.codigo = n.cliente and n.empresa = " + _empresa + " and n.filial = " + _filial +
                  " and n.nota_fiscal = " + nota + " and n.serie = '" + serie + "'");
            if (dadosNota.Rows.Count == 0)
                throw new Exception("nota fiscal ou cliente não encontrado.");
            // Ordered by parcela so the PDF pages follow installment order.
            DataTable titulos = Consulta("select parcela, to_char(vencimento,'DD/MM/YYYY') vencimento, valor from " + (cte ? "coml_cteos_titulo" : "coml_titulo") +
                                         " where empresa = " + _empresa + " and filial = " + _filial +
                                         " and " + (cte ? "conhecimento" : "nota_fiscal") + " = " + nota + " and serie = '" + serie + "' order by parcela");

            DataRow c = conta.Rows[0], e = empresa.Rows[0], n = dadosNota.Rows[0];
            // Keeps only digits and pads to three, so "1" becomes "001"; an empty or non-numeric
            // cnb gives "000" and is rejected next.
            string banco = CodigoBoleto.Digitos(Texto(c, "cnb")).PadLeft(3, '0');
            if (banco == "000")
                throw new Exception("a conta " + _contaCorrente + " não tem banco (cnb).");
            var boletos = new List<Boleto>();
            foreach (DataRow t in titulos.Rows)
            {
                int parcela = Convert.ToInt32(t["parcela"]);
                // Sequence for the nosso número from note and installment: note 1234, parcela 2
                // gives 123402.
                long sequencial = (long)nota * 100 + parcela;
                string nossoNumero;
                // Agency, account, carteira and convenio are passed as raw text; CampoLivre strips
                // them to digits itself.
                string campoLivre = CodigoBoleto.CampoLivre(banco, Texto(c, "agencia"), Texto(c, "conta"), Texto(c, "carteira"),
                                                            Texto(c, "convenio"), sequencial, out nossoNumero);
                // Both dates come back from the queries as DD/MM/YYYY text, matching ParseExact; a
                // null date becomes "" and throws FormatException.
                var b = new Boleto
                {
                    Banco = banco,
                    Beneficiario = Texto(e, "razao_social"),
                    CnpjBeneficiario = Texto(e, "cnpj"),
                    AgenciaConta = Texto(c, "agencia") + " / " + Texto(c, "conta"),
                    Carteira = Texto(c, "carteira"),
                    Pagador = Texto(n, "nome"),
                    CpfCnpjPagador = Texto(n, "cpf_cnpj"),
                    Documento = nota + "/" + parcela,
                    NossoNumero = nossoNumero,
                    Emissao = DateTime.ParseExact(Texto(n, "emissao"), "dd/MM/yyyy", CultureInfo.InvariantCulture),
                    Vencimento = DateTime.ParseExact(Texto(t, "vencimento"), "dd/MM/yyyy", CultureInfo.InvariantCulture),
                    Valor = Convert.ToDecimal(t["valor"], CultureInfo.InvariantCulture)
                };
                // Throws when the 43 digits do not add up, e.g. a bank code longer than three
                // digits or a value above 99,999,999.99.
                b.CodigoBarras = CodigoBoleto.CodigoBarras(banco, b.Vencimento, b.Valor, campoLivre);
                // Reads the free field and fator + valor at fixed positions of the 44-digit code,
                // so it needs the code with its check digit already inserted.
                b.LinhaDigitavel = CodigoBoleto.LinhaDigitavel(b.CodigoBarras);
                boletos.Add(b);
            }
            return boletos;
        }

        /// <summary>
        /// One page per boleto in list order; the file is written once, after every page is laid
        /// out.
        /// </summary>
        private void GravaPdf(List<Boleto> boletos, string arquivo)
        {
            var pdf = new PdfSimples();
            foreach (Boleto b in boletos)
            {
                pdf.NovaPagina();
                string valor = b.Valor.ToString("N2", Brasil);
                string vencimento = b.Vencimento.ToString("dd/MM/yyyy");
                string beneficiario = b.Beneficiario + " - CNPJ " + FormataCpfCnpj(b.CnpjBeneficiario);
                string pagador = b.Pagador + " - CPF/CNPJ " + FormataCpfCnpj(b.CpfCnpjPagador);
                string cabecalhoBanco = b.Banco + "-" + CodigoBoleto.DigitoBanco(b.Banco);

                // Recibo do pagador
                pdf.Texto(40, 800, 12, "Recibo do Pagador", true);
                pdf.Texto(400, 800, 12, cabecalhoBanco, true);
                // y counts upward, as Caixa takes the lower-left corner; each "y -= 26" inside a
                // call lowers y first, so 26-high rows stack at 770, 744, 718, 692.
                float y = 770;
                Caixa(pdf, 40, y, 515, "Beneficiário", beneficiario);
                Caixa(pdf, 40, y -= 26, 515, "Pagador", pagador);
                Caixa(pdf, 40, y -= 26, 130, "Nosso número", b.NossoNumero);
                // Boxes sharing a y sit side by side on that row; their x plus width meet at 555,
                // the right margin.
                Caixa(pdf, 170, y, 115, "Número do documento", b.Documento);
                Caixa(pdf, 285, y, 130, "Vencimento", vencimento);
                Caixa(pdf, 415, y, 140, "Valor do documento", valor);
                Caixa(pdf, 40, y -= 26, 515, "Linha digitável", b.LinhaDigitavel);
                pdf.Linha(40, 660, 555, 660, 0.5f, true);
                pdf.Texto(470, 663, 6, "Corte na linha pontilhada");

                // Ficha de compensação
                pdf.Texto(40, 630, 14, cabecalhoBanco, true);
                pdf.Texto(150, 630, 11, b.LinhaDigitavel, true);
                pdf.Linha(40, 624, 555, 624, 1.5f);
                y = 598;
                Caixa(pdf, 40, y, 375, "Local de pagamento", "Pagável em qualquer banco até o vencimento");
                Caixa(pdf, 415, y, 140, "Vencimento", vencimento, true);
                Caixa(pdf, 40, y -= 26, 375, "Beneficiário", beneficiario);
                Caixa(pdf, 415, y, 140, "Agência / Código do beneficiário", b.AgenciaConta);
                Caixa(pdf, 40, y -= 26, 90, "Data do documento", b.Emissao.ToString("dd/MM/yyyy"));
                Caixa(pdf, 130, y, 95, "Número do documento", b.Documento);
                Caixa(pdf, 225, y, 60, "Espécie doc.", "DM");
                Caixa(pdf, 285, y, 40, "Aceite", "N");
                Caixa(pdf, 325, y, 90, "Data processamento", DateTime.Today.ToString("dd/MM/yyyy"));
                Caixa(pdf, 415, y, 140, "Nosso número", b.NossoNumero);
                Caixa(pdf, 40, y -= 26, 90, "Uso do banco", "");
                Caixa(pdf, 130, y, 60, "Carteira", b.Carteira);
                Caixa(pdf, 190, y, 60, "Espécie", "R$");
                Caixa(pdf, 250, y, 75, "Quantidade", "");
                Caixa(pdf, 325, y, 90, "Valor", "");
                Caixa(pdf, 415, y, 140, "(=) Valor do documento", valor, true);
                // Drops 52 to 468 for a double-height box up to 520; the two instruction lines and
                // the right-column boxes at 494 and 468 fill that band.
                Caixa(pdf, 40, y -= 52, 375, "Instruções (texto de responsabilidade do beneficiário)", "", false, 52);
                // Takes the installment back from Documento, built as nota + "/" + parcela.
                pdf.Texto(44, y + 28, 8, "Referente à nota fiscal " + _notaFiscal + " série " + _serienotaFiscal + ", parcela " + b.Documento.Split('/')[1] + ".");
                pdf.Texto(44, y + 17, 8, "Não receber após 60 dias do vencimento.");
                Caixa(pdf, 415, y + 26, 140, "(-) Desconto / Abatimento", "");
                Caixa(pdf, 415, y, 140, "(=) Valor cobrado", "");
                // Payer box from 438 to 468; the footer text sits at 428 and the barcode at 383,
                // reaching up to 419.
                Caixa(pdf, 40, y -= 30, 515, "Pagador", pagador, false, 30);
                pdf.Texto(400, y - 10, 6, "Autenticação mecânica - Ficha de Compensação");
                DesenhaCodigoBarras(pdf, 40, y - 55, b.CodigoBarras);
            }
            pdf.Grava(arquivo);
        }

        /// <summary>Caixa com rótulo pequeno no alto e o valor embaixo; (x, y) é o canto inferior esquerdo.</summary>
        private static void Caixa(PdfSimples pdf, float x, float y, float largura, string rotulo, string valor, bool negrito = false, float altura = 26)
        {
            // Label 8 points below the top edge, value 20 points below; an empty value leaves only
            // the label.
            pdf.Retangulo(x, y, largura, altura, false);
            pdf.Texto(x + 3, y + altura - 8, 6, rotulo);
            if (valor.Length > 0)
                pdf.Texto(x + 3, y + altura - 20, 9, valor, negrito);
        }

        /// <summary>Código de barras Interleaved 2 of 5 (barra estreita 0,72 pt, larga 3 vezes, altura 36 pt ≈ 13 mm).</summary>
        private static void DesenhaCodigoBarras(PdfSimples pdf, float x, float y, string codigo)
        {
            const float estreita = 0.72f, larga = estreita * 3, altura = 36f;
            // Bars and spaces alternate in this string: even positions are bars and odd ones
            // spaces, each '1' wide and '0' narrow.
            var barras = new System.Text.StringBuilder("0000"); // início: barra, espaço, barra, espaço estreitos
            // Digits are taken in pairs, so the code needs an even length; 44 digits give 22
            // pairs, and an odd length would read past the end and throw.
            for (int i = 0; i < codigo.Length; i += 2)
            {
                // The first digit of the pair supplies the five bar widths and the second the five
                // space widths, interleaved one after the other.
                string barra = Itf[codigo[i] - '0'], espaco = Itf[codigo[i + 1] - '0'];
                for (int k = 0; k < 5; k++)
                    barras.Append(barra[k]).Append(espaco[k]);
            }
            barras.Append("100"); // fim: barra larga, espaço estreito, barra estreita
            // Only bars are drawn as filled rectangles; a space just advances x by its width.
            for (int i = 0; i < barras.Length; i++)
            {
                float largura = barras[i] == '1' ? larga : estreita;
                if (i % 2 == 0)
                    pdf.Retangulo(x, y, largura, altura, true);
                x += largura;
            }
        }

        /// <summary>
        /// Hands the session to the shared instance before each query; database errors propagate up
        /// to ImprimeBackground.
        /// </summary>
        private DataTable Consulta(string sql)
        {
            Classe.Sessao = Sessao;
            return Classe.Consulta(sql);
        }

        /// <summary>
        /// A DBNull value becomes "" through Convert.ToString; an unknown column name throws.
        /// </summary>
        private static string Texto(DataRow linha, string coluna) => Convert.ToString(linha[coluna]).Trim();

        private static string FormataCpfCnpj(string numero)
        {
            // Leading zeros survive the numeric round trip because the format pads them back:
            // "01234567000189" becomes "01.234.567/0001-89".
            string d = CodigoBoleto.Digitos(numero);
            if (d.Length == 14) return Convert.ToUInt64(d).ToString(@"00\.000\.000\/0000\-00");
            if (d.Length == 11) return Convert.ToUInt64(d).ToString(@"000\.000\.000\-00");
            return numero;
        }

        private void Aviso(string mensagem)
        {
            MessageBox.Show(mensagem, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
