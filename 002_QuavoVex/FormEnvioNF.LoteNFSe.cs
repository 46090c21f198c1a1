/*
 * Issues service invoices for a range of RPS numbers read from the Oracle procedure
 * pkgNFE.NFE_SERVICO, in one of two ways chosen by tipo_emissor_nfse. With "1", every returned row
 * becomes one fixed-width text line appended to RegistrosServicos, and GerarXMLServico and the
 * verification routines are then run. With "2", every row is mapped to an Nfse object, serialized
 * to JSON and posted over HTTP to url_envio with Basic authentication taken from token. Both
 * readers refill the shared dsServico table "nota_servico" through the shared adapter, and
 * btGerarLoteNFS_Click calls them only after the number range and series boxes pass their checks.
 * The same part also shows and stores the company's digital certificate, prints a boleto through
 * FormGrade and FormBoleto, and writes a text file to disk.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.OracleClient;
using System.Xml.Serialization;
using C1.Win.C1FlexGrid;
using Belvebex;
using System.Net;
using System.IO;
using System.Text;
using System.Net.Mail;
using NFe_Util_2G;
using NFSe_Util;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Xml.Xsl;

namespace QuavoVex
{
    public partial class FormEnvioNF : System.Windows.Forms.Form
    {
        /// <summary>
        /// Reads the certificate name stored in sist_empresa for the current empresa and filial,
        /// lets util2G fill in the certificate details, and shows them to the user. When a holder
        /// comes back, the resulting name is written back to the same row.
        /// </summary>
        private void btCertificadoDigital_Click(object sender, System.EventArgs e)
        {
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, _CNPJEmpresaPrestadora);

            string NomeCertificadoTela = "";
            string senha = string.Empty;
            string CertificadoTitular = string.Empty;
            string CertificadoCpfCnpj = string.Empty;
            string CertificadoSerie = string.Empty;
            string CertificadoEmissor = string.Empty;
            string CertificadoValidade = string.Empty;
            string CertificadoValidaAte = string.Empty;

            //retorna nome do certificado da empresa
            string sql = @"select nfe_certificado from sist_empresa  where empresa = " + _empresa + " and filial = " + _filial;
            NomeCertificadoTela = Classe.DBRetornaValor(sql);
            // Every argument is passed by ref, so the call may replace NomeCertificadoTela as well
            // as fill the detail strings. The UPDATE below stores whatever name the call leaves
            // behind.
            util2G.PegaDadosCertificado(ref NomeCertificadoTela, ref senha, ref CertificadoTitular, ref CertificadoCpfCnpj, ref CertificadoSerie, ref CertificadoEmissor, ref CertificadoValidade, ref CertificadoValidaAte);

            // An empty holder string is taken to mean that no matching certificate was found on
            // this machine. In that case nothing is written to the database.
            if (CertificadoTitular.Length != 0)
            {
                MessageBox.Show("Certificado: " + NomeCertificadoTela + '\n' + "Titular: " + CertificadoTitular + '\n' + "CPF/CNPJ: " + CertificadoCpfCnpj + '\n' + "série: " + CertificadoSerie + '\n' + "Emissor: " + CertificadoEmissor + '\n' + "Validade: " + CertificadoValidade + " à " + CertificadoValidaAte);

                OracleConnection myConnection = Classe.ConexaoBanco();
                // Single quotes are doubled so that a name containing an apostrophe stays a valid
                // SQL literal. A null name is stored as an empty string.
                string sql1 = "UPDATE sist_empresa SET nfe_certificado = '" + (NomeCertificadoTela ?? "").Replace("'", "''") + "' WHERE empresa = " + _empresa + " AND filial = " + _filial;
                // On failure the message shows the full SQL text and the method returns. A
                // successful update shows nothing beyond the details box above.
                if (!Classe.ExecutaDML(myConnection, sql1))
                {
                    MessageBox.Show("Não foi possível realizar a atualização do Certificado no Banco de Dados da Empresa: " + sql1, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {

                MessageBox.Show("Sem certificado informado para esta empresa/filial em seu computador. Verifique se você possui certificado instalado e tente efetuar o envio de uma NFe para pegar um certificado previamente instalado.");
            }
        }

        /// <summary>
        /// Lets the user pick a bank account when _selecionarconta is "S", then loads FormBoleto's
        /// static fields and starts a background print of the boleto for the given note and series.
        /// It ends by setting imprimiuPDF.
        /// </summary>
        private void ImprimirBoleto(string tituloPadrao, string nota_fiscal, string serie)
        {
            // Nothing happens when either string is empty. A null argument would throw on Length
            // here instead.
            if (tituloPadrao.Length > 0 && nota_fiscal.Length > 0)
            {

                // When this block is skipped, the check below reads whatever
                // FormGrade._codigoSelecionado already holds from an earlier selection.
                if (_selecionarconta == "S")
                {
                    string sqlEventoConta = @"select valor from sist_parametro_item where empresa = " + _empresa + @" and filial = " + _filial + @" and campo = 998";
                    string eventocontaentrada = Classe.DBRetornaValor(sqlEventoConta);

                    // A missing parameter 998 defaults to "S", which lists active accounts (cnb <>
                    // 0) from every filial of the empresa. Any other value limits the list to the
                    // current filial.
                    if (eventocontaentrada == string.Empty)
                    {
                        eventocontaentrada = "S";
                    }
                    if (eventocontaentrada == "S")
                    {
                        FormGrade.sql = @"select codigo, nome descricao, Filial from cont_conta_banco where empresa = " + _empresa + @" and cnb <> 0  and data_inativo is null";
                    }
                    else
                    {
                        FormGrade.sql = @"select codigo, nome descricao, Filial from cont_conta_banco where empresa = " + _empresa + @" and filial = " + _filial + @" and cnb <> 0  and data_inativo is null";
                    }

                    // The function returns parameter 1035 for this empresa and filial, with 0 as
                    // the default. A result other than "0" is used below as an account code, so
                    // "0" means no question is asked.
                    string sqlContaTerminal = @"select f_sist_valor_parametrodef(" + _empresa + @"," + _filial + ", 1035, 0) from dual";
                    string cont_terminal = Classe.DBRetornaValor(sqlContaTerminal);

                    if (cont_terminal != "0")
                    {
                        DialogResult dr = MessageBox.Show("Usar conta padrão para boleto?", "QuavoVex - Gerar Boleto", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        string resultado = dr.ToString().ToUpper();
                        // DialogResult.Yes.ToString().ToUpper() gives "YES". Answering yes narrows
                        // the grid to that one account in the current filial, with the same cnb
                        // and inactive filters.
                        if (resultado == "YES")
                        {
                            FormGrade.sql = @"select codigo, nome descricao, Filial from cont_conta_banco where empresa = " + _empresa + @" and filial = " + _filial + @" and codigo = " + cont_terminal + @" and cnb <> 0  and data_inativo is null";
                        }
                    }

                    FormGrade.Sessao = Classe.Sessao;
                    FormGrade._empresa = _empresa;
                    FormGrade._filial = _filial;
                    FormGrade.ShowDialog();
                }


                // An empty selection aborts before any FormBoleto field is touched.
                if (FormGrade._codigoSelecionado.Length == 0)
                {
                    MessageBox.Show("Nenhuma conta selecionada");
                    return;
                }

                // Convert.ToInt32 throws if the selected code is not numeric.
                FormBoleto._contaCorrente = Convert.ToInt32(FormGrade._codigoSelecionado);
                FormBoleto._filialConta = FormGrade._filialSelecionada;
                FormBoleto._empresa = _empresa;
                FormBoleto._filial = _filial;
                FormBoleto.Sessao = Classe.Sessao;
                FormBoleto._codigoUsuario = _usuarioAmbiente;
                FormBoleto.StringConexao = _StringConexao;
                FormBoleto.tituloPrograma = "Impressão de boletos";
                FormBoleto._notaFiscal = nota_fiscal;
                FormBoleto._serienotaFiscal = serie;
                FormBoleto.gerarPDF = GerarPDF;
                // The path is wrapped in double quotes (char 34). For example, _pastaNFE "C:\NF\",
                // note "123" and series "1" give "\"C:\NF\123_1_BoletoNF .pdf\"", including the
                // space before .pdf.
                FormBoleto.localPDF = Convert.ToChar(34) + _pastaNFE + nota_fiscal + @"_" + serie + @"_BoletoNF .pdf" + Convert.ToChar(34);
                FormBoleto.ImprimeBackground();

                imprimiuPDF = true;
                // The calling thread, here the UI thread, is blocked for 8000 ms after the
                // background print is started.
                System.Threading.Thread.Sleep(8000);
            }
        }

        /// <summary>
        /// Runs the service-note procedure for the chosen range and series and turns each returned
        /// row into one fixed-width record appended to RegistrosServicos. Returns true when at
        /// least one record was built.
        /// </summary>
        private bool NotasServico()
        {
            string lote = "";

            string CpfTomador = "";
            string CnpjTomador = "";
            string CpfIntermediario = "";
            string CnpjIntermediario = "";
            string NumNFS = "";

            bool houveRegistro = false;
            RegistrosServicos = "";
            string path = _pastaNFE + "NFServico";

            // The date and time parts are concatenated without zero padding. For example, day 1
            // with month 12 contributes "112", so the length of the name varies from moment to
            // moment.
            pathArquivo = path + "\\" + "NFS_" + DateTime.Now.Day.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Year.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + ".txt";
            OracleConnection myConnection = Classe.ConexaoBanco();

            OracleCommand Consulta = new OracleCommand("pkgNFE.NFE_SERVICO", myConnection);
            Consulta.Connection = myConnection;
            Consulta.CommandType = CommandType.StoredProcedure;
            //Params de entrada
            Consulta.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            Consulta.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            // The boxes are only checked for emptiness before this runs. Non-numeric text makes
            // Convert.ToInt32 throw here, before the try block, and that exception reaches the
            // caller.
            Consulta.Parameters.Add("p_nota_inicial", OracleType.Number, 8).Value = Convert.ToInt32(TxtNFSInicial.Text);
            Consulta.Parameters.Add("p_nota_final", OracleType.Number, 8).Value = Convert.ToInt32(TxtNFSFinal.Text);
            Consulta.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = TxtSerieNFS.Text;

            //Param de saída
            Consulta.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;

            try
            {
                // Any exception from Clear is swallowed. When Clear succeeds, rows from an earlier
                // run are dropped before the new fill.
                dsServico.Clear();
            }
            catch
            {
            }


            try
            {
                myConnection.Open();

                OracleDataReader dr = Classe.DBReader();
                // The command runs here for the row loop, and Fill below runs it again to load the
                // same rows into dsServico table "nota_servico".
                dr = Consulta.ExecuteReader();

                adapter = new OracleDataAdapter(Consulta);
                adapter.Fill(dsServico, "nota_servico");

                while (dr.Read())
                {
                    // Exactly 11 characters are treated as a CPF, and anything else as a CNPJ. An
                    // empty value therefore lands in CnpjTomador as "".
                    if (dr["CPF_CNPJ_TOMADOR"].ToString().Length == 11)
                    {
                        CpfTomador = dr["CPF_CNPJ_TOMADOR"].ToString();
                        CnpjTomador = "";
                    }
                    else
                    {
                        CpfTomador = "";
                        CnpjTomador = dr["CPF_CNPJ_TOMADOR"].ToString();
                    }
                    if (dr["cpf_cnpj_intermediario"].ToString().Length == 11)
                    {
                        CpfIntermediario = dr["cpf_cnpj_intermediario"].ToString();
                        CnpjIntermediario = "";
                    }
                    else
                    {
                        CpfIntermediario = "";
                        CnpjIntermediario = dr["cpf_cnpj_intermediario"].ToString();
                    }

                    NumNFS = dr["nota_rps"].ToString();

                    // The description and obs are joined with "-", so an empty obs leaves a
                    // trailing dash.
                    string discriminacao = dr["discriminacao_servico"].ToString() + "-" + dr["obs"].ToString();


                    // Numeric fields are left-padded with zeros and text fields right-padded with
                    // spaces to their fixed widths. For example, nota_rps "123" becomes
                    // "000000000000123" and serie_rps "1" becomes "1    ". PadLeft and PadRight
                    // never truncate, so a value longer than its width shifts every later field. A
                    // literal space is placed between codigo_servico and CNAE.
                    lote =
                        dr["nota_rps"].ToString().PadLeft(15, '0') +
                        dr["serie_rps"].ToString().PadRight(5) +
                        dr["tipo_rps"].ToString().PadRight(1) +
                        dr["emissao"].ToString().PadRight(19) +
                        dr["natureza_operacao_servico"].ToString().PadRight(1) +
                        dr["regime_tributacao_servico"].ToString().PadRight(1) +
                        dr["optante_simples_nacional"].ToString().PadRight(1) +
                        dr["incentivo_cultural"].ToString().PadRight(1) +
                        dr["status_rps"].ToString().PadRight(1) +
                        dr["numero_rps_substituto"].ToString().PadRight(15) +
                        dr["serie_rps_substituto"].ToString().PadRight(5) +
                        dr["tipo_rps_substituto"].ToString().PadRight(1) +
                        dr["valor_servico"].ToString().PadLeft(15, '0') +
                        dr["valor_deducoes"].ToString().PadLeft(15, '0') +
                        dr["valor_pis"].ToString().PadLeft(15, '0') +
                        dr["valor_cofins"].ToString().PadLeft(15, '0') +
                        dr["valor_inss"].ToString().PadLeft(15, '0') +
                        dr["valor_ir"].ToString().PadLeft(15, '0') +
                        dr["valor_csll"].ToString().PadLeft(15, '0') +
                        dr["iss_retido"].ToString().PadLeft(1, '0') +
                        dr["valor_iss"].ToString().PadLeft(15, '0') +
                        dr["valor_iss_retido"].ToString().PadLeft(15, '0') +
                        dr["outras_retencoes"].ToString().PadLeft(15, '0') +
                        dr["base_calculo"].ToString().PadLeft(15, '0') +
                        dr["aliquota_iss"].ToString().PadLeft(5, '0') +
                        dr["valor_liquido_nfse"].ToString().PadLeft(15, '0') +
                        dr["desconto_incondicionado"].ToString().PadLeft(15, '0') +
                        dr["desconto_condicionado"].ToString().PadLeft(15, '0') +
                        dr["codigo_servico"].ToString().PadRight(4) +
                         " " +
                        dr["CNAE"].ToString().PadRight(7) +
                        dr["codigo_tributacao_municipio"].ToString().PadRight(20) +
                        discriminacao.PadRight(2000) +
                        dr["codigo_municipio"].ToString().PadRight(7) +
                        dr["cnpj_prestador"].ToString().PadRight(14) +
                        dr["insc_municipal"].ToString().PadRight(15) +
                        CpfTomador.PadRight(11) +
                        CnpjTomador.PadRight(14) +
                        dr["insc_municipal_tomador"].ToString().PadRight(15) +
                        dr["NOME_CLI"].ToString().PadRight(115) +
                        dr["ENDERECO_CLI"].ToString().PadRight(125) +
                        dr["numero_cli"].ToString().PadRight(10) +
                        dr["COMPLEMENTO_CLI"].ToString().PadRight(60) +
                        dr["bairro_cli"].ToString().PadRight(60) +
                        dr["CODIGO_municipio_tomador"].ToString().PadRight(7) +
                        dr["CODIGO_IBGE_UF_tomador"].ToString().PadRight(2) +
                        dr["cep_tomador"].ToString().PadRight(8) +
                        dr["FONE_tomador"].ToString().PadRight(11) +
                        dr["E_MAIL"].ToString().PadRight(80) +
                        dr["razao_social_intermediario"].ToString().PadRight(115) +
                        CpfIntermediario.PadRight(11) +
                        CnpjIntermediario.PadRight(14) +
                        dr["insc_municipal_intermediario"].ToString().PadRight(15) +
                        dr["codigo_obra"].ToString().PadRight(15) +
                        dr["art_construcao_civil"].ToString().PadRight(15);


                    // Both branches give the same result. Every record ends with "\n", including
                    // the last one.
                    if (RegistrosServicos.Length == 0)
                    {
                        RegistrosServicos = lote + "\n";
                    }
                    else
                    {
                        RegistrosServicos = RegistrosServicos + lote + "\n";
                    }

                    // Set only after a full record has been appended. If a later row throws, the
                    // method still returns true for the rows built before it.
                    houveRegistro = true;
                }
            }
            catch (Exception ex)
            {
                // NumNFS names the last row that was read, which is the row that failed whenever
                // the error occurred inside the loop.
                MessageBox.Show("Não foi possível gerar o registro da nota RPS: " + NumNFS + ".\n\n" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Consulta.Dispose();
                // The connection is closed and disposed whether or not the loop finished.
                myConnection.Close();
                myConnection.Dispose();
            }

            return houveRegistro;

        }

        /// <summary>
        /// Reads the same procedure with the same parameters, builds an Nfse object per row from
        /// Prestador, Tomador, endereco and servico, and posts it as JSON with Basic
        /// authentication. Each response body is shown in a message box, and the method returns
        /// true once any row has been posted.
        /// </summary>
        private bool NotasServicoFocus()
        {
            var lote = "";
            var houveRegistro = false;
            OracleConnection myConnection = Classe.ConexaoBanco();

            OracleCommand Consulta = new OracleCommand("pkgNFE.NFE_SERVICO", myConnection);
            Consulta.Connection = myConnection;
            Consulta.CommandType = CommandType.StoredProcedure;
            //Params de entrada
            Consulta.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            Consulta.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            Consulta.Parameters.Add("p_nota_inicial", OracleType.Number, 8).Value = Convert.ToInt32(TxtNFSInicial.Text);
            Consulta.Parameters.Add("p_nota_final", OracleType.Number, 8).Value = Convert.ToInt32(TxtNFSFinal.Text);
            Consulta.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = TxtSerieNFS.Text;

            //Param de saída
            Consulta.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;

            try
            {
                dsServico.Clear();
            }
            catch
            {
            }

            try
            {
                myConnection.Open();

                var dr = Classe.DBReader();
                dr = Consulta.ExecuteReader();

                adapter = new OracleDataAdapter(Consulta);
                adapter.Fill(dsServico, "nota_servico");

                while (dr.Read())
                {
                    if (dr["cpf_cnpj_intermediario"].ToString().Length == 11)
                    {
                        var CpfIntermediario = dr["cpf_cnpj_intermediario"].ToString();
                        var CnpjIntermediario = "";
                    }
                    else
                    {
                        var CpfIntermediario = "";
                        var CnpjIntermediario = dr["cpf_cnpj_intermediario"].ToString();
                    }

                    var NumNFS = dr["nota_rps"].ToString();
                    // Here lote holds the bare RPS number. It is appended to url_envio and used in
                    // the error message.
                    lote = NumNFS;
                    Nfse emissao_nfse = new Nfse ();
                    emissao_nfse.notaRPS = dr["nota_rps"].ToString();
                    // The series defaults to "1". When cidade_prestador equals the literal
                    // "4305108", the series becomes "S" and numero_rps is left unset; for any
                    // other city numero_rps gets the RPS number.
                    emissao_nfse.serie_rps = "1";
                    if (dr["cidade_prestador"].ToString() != "4305108")
                    {
                        emissao_nfse.numero_rps = dr["nota_rps"].ToString();


                    }
                    if (dr["cidade_prestador"].ToString() == "4305108")
                    {
                            emissao_nfse.serie_rps = "S";
                    }

                    var info_adicional = "";
                    // Reading obs is wrapped so that a missing or unreadable column leaves
                    // info_adicional empty, and informacoes_adicionais_contribuinte is then not
                    // set.
                    try
                    {
                        info_adicional = dr["obs"].ToString();
                    }
                    catch
                    {
                    }
                    if (info_adicional.Length > 0)
                    {
                        emissao_nfse.informacoes_adicionais_contribuinte = dr["obs"].ToString();
                    }
                    emissao_nfse.data_emissao = dr["emissao"].ToString();
                    emissao_nfse.natureza_operacao = (dr["natureza_operacao_servico"].ToString());
                    emissao_nfse.regime_especial_tributacao = dr["regime_tributacao_servico"].ToString();
                    // True only when the column text is exactly "1".
                    emissao_nfse.optante_simples_nacional = (dr["optante_simples_nacional"].ToString() == "1");
                    if (dr["codigo_obra"].ToString().Length > 0)
                    {
                        emissao_nfse.codigo_obra = dr["codigo_obra"].ToString();
                    }


                    Prestador prestador = new Prestador();
                    prestador.cnpj = dr["cnpj_prestador"].ToString();
                    prestador.codigo_municipio = dr["cidade_prestador"].ToString();
                    prestador.inscricao_municipal = dr["insc_municipal"].ToString();
                    emissao_nfse.prestador = prestador;

                    Tomador tomador = new Tomador();
                    // The same 11-character rule as the text layout applies, and only one of cpf
                    // or cnpj is assigned.
                    if (dr["CPF_CNPJ_TOMADOR"].ToString().Length == 11)
                    {
                        tomador.cpf = dr["CPF_CNPJ_TOMADOR"].ToString();
                    }
                    else
                    {
                        tomador.cnpj = dr["CPF_CNPJ_TOMADOR"].ToString();
                    }
                    tomador.email = dr["E_MAIL"].ToString();
                    tomador.razao_social = dr["NOME_CLI"].ToString();
                    if (dr["insc_municipal_tomador"].ToString().Length > 0)
                    {
                        tomador.inscricao_municipal = dr["insc_municipal_tomador"].ToString();
                    }
                    tomador.telefone = dr["FONE_tomador"].ToString();
                    emissao_nfse.tomador = tomador;
                    endereco endereco = new endereco();
                    endereco.codigo_municipio = dr["CODIGO_municipio_tomador"].ToString();
                    endereco.bairro = dr["bairro_cli"].ToString();
                    endereco.cep = dr["cep_tomador"].ToString();
                    if (dr["COMPLEMENTO_CLI"].ToString().Length > 0)
                    {
                        endereco.complemento = dr["COMPLEMENTO_CLI"].ToString();
                    }
                    endereco.logradouro = dr["ENDERECO_CLI"].ToString();
                    endereco.numero = dr["numero_cli"].ToString();
                    endereco.uf = dr["sigla_estado_entrega"].ToString();
                    tomador.endereco = endereco;
                    servico servico = new servico();
                    // The rate arrives in hundredths. For example, 250 becomes 2.5 and is
                    // formatted as "2.50" with a dot under the invariant culture.
                    double aliquota_auxiliar = Convert.ToDouble(dr["aliquota_iss"].ToString());
                    servico.aliquota = (aliquota_auxiliar/100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    servico.codigo_tributario_municipio = dr["codigo_tributacao_municipio"].ToString();
                    // For this one tax code combined with this one prestador CNPJ, the municipal
                    // code sent is "2209" instead of the column value.
                    if (dr["codigo_tributacao_municipio"].ToString()=="14.06" && dr["cnpj_prestador"].ToString()=="47967454000108")
                    {
                        servico.codigo_tributario_municipio = "2209";

                    }
                    servico.discriminacao = dr["discriminacao_servico"].ToString();
                    servico.codigo_municipio = dr["codigo_municipio"].ToString();
                    // Only "1" yields "true" here, and the branch below also turns "3" into
                    // "true". For example, "3" first gives "false" and is then reassigned "true";
                    // any other value stays "false".
                    servico.iss_retido = dr["iss_retido"].ToString () =="1"?"true":"false";

                    if (dr["iss_retido"].ToString() == "3")
                    {
                        servico.iss_retido = dr["iss_retido"].ToString() == "3" ? "true" : "false";
                    }
                    servico.item_lista_servico = dr["codigo_servico"].ToString();
                    double valor_servicos = Convert.ToDouble(dr["valor_servico"].ToString());
                    // Unlike the other amounts, valor_servicos is assigned as a number, not a
                    // string. For example, 150000 becomes 1500.
                    servico.valor_servicos = valor_servicos / 100;
                    double valor_deducoes = Convert.ToDouble(dr["valor_deducoes"].ToString());
                    // The remaining amounts are divided by 100, formatted in the current culture,
                    // and any comma is swapped for a dot. For example, 12345 gives "123,45" under
                    // a comma culture and is sent as "123.45". There is no fixed precision, so
                    // 1000 is sent as "10".
                    servico.valor_deducoes = (valor_deducoes/100).ToString().Replace(",", ".");
                    double valor_pis = Convert.ToDouble(dr["valor_pis"].ToString());
                    servico.valor_pis = (valor_pis/100).ToString().Replace(",", ".");
                    double valor_cofins = Convert.ToDouble(dr["valor_cofins"].ToString());
                    servico.valor_cofins = (valor_cofins/100).ToString().Replace(",", ".");
                    double valor_inss = Convert.ToDouble(dr["valor_inss"].ToString());
                    servico.valor_inss = (valor_inss/100).ToString().Replace(",", ".");

                    double valor_ir = Convert.ToDouble(dr["valor_ir"].ToString());
                    servico.valor_ir = (valor_ir/100).ToString().Replace(",", ".");

                    double valor_csll = Convert.ToDouble(dr["valor_csll"].ToString());
                    servico.valor_csll = (valor_csll/100).ToString().Replace(",", ".");
                    double valor_iss = Convert.ToDouble(dr["valor_iss"].ToString());
                    servico.valor_iss = (valor_iss / 100).ToString().Replace(",", ".");

                    double valor_iss_retido = Convert.ToDouble(dr["valor_iss_retido"].ToString());
                    servico.valor_iss_retido = (valor_iss_retido / 100).ToString().Replace(",", ".");

                    double outras_retencoes = Convert.ToDouble(dr["outras_retencoes"].ToString());
                    servico.outras_retencoes = (outras_retencoes / 100).ToString().Replace(",", ".");

                    double base_calculo = Convert.ToDouble(dr["base_calculo"].ToString());
                    servico.base_calculo = (base_calculo / 100).ToString().Replace(",", ".");
                    double desconto_incondicionado = Convert.ToDouble(dr["desconto_incondicionado"].ToString());
                    servico.desconto_incondicionado = (desconto_incondicionado / 100).ToString().Replace(",", ".");
                    double desconto_condicionado = Convert.ToDouble(dr["desconto_condicionado"].ToString());
                    servico.desconto_condicionado = (desconto_condicionado / 100).ToString().Replace(",", ".");
                    emissao_nfse.servico = servico;
                    // For the prestador city "4305108", a Simples Nacional optant gets its rate,
                    // base and ISS zeroed, and item "1401" gets municipal code "295". These
                    // changes are made after servico has been assigned to emissao_nfse.
                    if (prestador.codigo_municipio=="4305108")
                    {
                         if (emissao_nfse.optante_simples_nacional==true)
                        {
                            servico.aliquota = "0.00";
                            servico.base_calculo = "0.00";
                            servico.valor_iss = "0.00";
                        }
                        if (servico.item_lista_servico== "1401")
                        {
                            servico.codigo_tributario_municipio = "295";
                        }
                    }
                    
                    servico.codigo_cnae = dr["CNAE"].ToString();
                    // This one CNAE value is sent in the formatted form "3321-0/00", and the item
                    // list code is replaced with "60235".
                    if (servico.codigo_cnae =="2823200")
                    {
                        servico.codigo_cnae = "3321-0/00";
                        servico.item_lista_servico = "60235";
                    }

                    // JsonConvert's default settings write unset properties as null. This is why
                    // optional fields such as codigo_obra and complemento are only assigned when
                    // the column is non-empty.
                    string serializado = JsonConvert.SerializeObject(emissao_nfse);
                    var content = new StringContent(serializado, Encoding.UTF8, "application/json");
                   
                    // Encoding.ASCII turns any non-ASCII character of the token into '?' before it
                    // is Base64-encoded for the Basic header.
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(token);

                    using (var client = new HttpClient())
                    {
                        // This sets the process-wide protocol list, and it does so again for every
                        // row before each request.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
                        // Each POST goes to url_envio followed by the RPS number. The .Result
                        // calls block until the reply arrives, and the body is shown without
                        // checking the HTTP status, so an error reply still sets houveRegistro.
                        var response = client.PostAsync(url_envio + lote, content);
                        var retorno = response.Result.Content.ReadAsStringAsync().Result;
                        MessageBox.Show(retorno);
                    }
                    houveRegistro = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível gerar o registro da nota RPS: " + lote + ".\n\n" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Consulta.Dispose();
                myConnection.Close();
                myConnection.Dispose();
            }

            return houveRegistro;
        }

       
        /// <summary>
        /// Replaces the file at path plus nomeArquivo with registro followed by "\n", and returns
        /// false after showing the error if anything throws. The path and name are concatenated as
        /// is, so path must already end with a separator.
        /// </summary>
        private bool GravaArquivo(string path, string nomeArquivo, string registro)
        {
            bool gravado = true;
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                try
                {
                    // A failed delete is ignored. Because the stream below opens in Append mode,
                    // the text is then added to the end of the existing file instead of replacing
                    // it.
                    File.Delete(path + nomeArquivo);
                }
                catch
                {
                }
                FileStream stream = new FileStream(path + nomeArquivo, FileMode.Append);
                var writer = new StreamWriter(stream);
                writer.Write(registro + "\n");
                writer.Flush();
                writer.Close();
                stream.Close();
            }
            catch (Exception ex)
            {
                gravado = false;
                MessageBox.Show("Erro ao gravar no arquivo: " + nomeArquivo + " Mensagem do erro: " + ex);
            }
            return gravado;
        }

        /// <summary>
        /// Validates the range and series boxes, then runs the text-layout flow for
        /// tipo_emissor_nfse "1" or the HTTP flow for "2". The steps after the validation block run
        /// on every click, even when a box was empty.
        /// </summary>
        private void btGerarLoteNFS_Click(object sender, EventArgs e)
        {
            bool erroInicialNota = false;
            houveErroServico = false;
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, _CNPJEmpresaPrestadora);
            // A new error form is created and its summary grid is built on every click, before any
            // input is checked.
            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32( _usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            // Each empty box shows its own message, so up to three messages can appear in one
            // click.
            if (TxtNFSInicial.Text.Length == 0)
            {
                erroInicialNota = true;
                MessageBox.Show("Favor informar a nota de serviço inicial");
            }
            if (TxtNFSFinal.Text.Length == 0)
            {
                erroInicialNota = true;
                MessageBox.Show("Favor informar a nota de serviço final");
            }

            if (TxtSerieNFS.Text.Length == 0)
            {
                erroInicialNota = true;
                MessageBox.Show("Favor informar a série da nota de serviço");
            }
            if (erroInicialNota == false)
            {
                bool houveRegistro = false;
                // Any type other than "1" or "2" skips both flows without a message.
                if (tipo_emissor_nfse == "1")
                {
                    /////////////Notas de serviço////////////////////////////
                    houveRegistro = NotasServico();
                    if (houveRegistro)
                    {
                        // GerarXMLServico runs only when at least one record was built into
                        // RegistrosServicos.
                        GerarXMLServico();
                    }
                    else
                    {
                        MessageBox.Show("Não existe notas de serviço para enviar a prefeitura no intervalo");
                    }
                }
                if (tipo_emissor_nfse == "2")
                {
                    /////////////Notas de serviço////////////////////////////
                    houveRegistro = NotasServicoFocus();
                    if (houveRegistro)
                    {
                        VerificaNFSEgeradoFocus();
                    }
                    else
                    {
                        MessageBox.Show("Não existe notas de serviço para enviar a prefeitura no intervalo");
                    }
                }
            }
            // Set after the send step, whatever the outcome of validation or sending.
            retornonfse = 2;

            if (tipo_emissor_nfse == "1")
            {
                // For type "1" both verification routines run even when validation failed or no
                // note was found.
                VerificaNFSEgerado();
                VerificaNFSEgeradoRPS();
            }
            // Runs for every emitter type on every click.
            NotasServicoIntervalo();
        }
    }
}
