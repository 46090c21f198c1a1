/*
 * Runs the batch buttons of the NF-e sending form. The batch send first checks the invoice range
 * and the environment. It then reads the invoices through the pkgnfe.nfe_notas_intervalo procedure
 * and has enviaLote build each one's XML. The valid XMLs are joined into one enviNFe envelope,
 * which is submitted and then polled by its receipt. Each invoice row is then updated with the
 * receipt and status. Batch lookup reuses the same procedure with a lot number, the cancellation
 * button exports stored cancellation or inutilização XML and can e-mail it, and the e-mail panel
 * buttons close or save that summary. _gridResumo, _formErroNF and the shared flags carry results
 * between these steps.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Data.OracleClient;
using System.Net.Security;
using System.Threading;
using C1.Win.C1FlexGrid;
using C1.Win.C1Input;

namespace QuavoVex
{
	public partial class FormEnvioNF : System.Windows.Forms.Form
	{
		/// <summary>
		/// Realiza o envio do lote de NFe
		/// </summary>
		/// <remarks></remarks>
		private void btGerarNFeLote_Click(System.Object sender, System.EventArgs e)
		{
			// Verifica se o intervalo informado foi informado corretamente
			if (txtNFfinal.Text == "") {
				MessageBox.Show("Informe o número da Nota Fiscal Final.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				txtNFfinal.Focus();
				return;
			}
			// Verifica se o intervalo informado foi informado corretamente
			if (Convert.ToInt32(txtNFfinal.Text) < Convert.ToInt32(txtNFinicial.Text)) {
				// Both boxes are parsed again with Convert.ToInt32, so each must hold digits.
				// txtNFfinal_KeyPress filters typed keys for the final box.
				MessageBox.Show("O número da Nota Fiscal Final não pode ser menor que o número da Nota Fiscal Inicial.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				txtNFfinal.Focus();
				return;
			}
			// Verifica se o intervalo informado foi informado corretamente
			if (Convert.ToInt32(txtNFfinal.Text) > _notaFinal) {
				// _notaFinal is compared with the final invoice number itself, not with the range
				// length. With _notaFinal at 150, a final of 151 is refused even for a one-invoice
				// range.
				MessageBox.Show("O intervalo informado excede o número de Notas Fiscais permitidas por Lote.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				txtNFfinal.Focus();
				return;
			}
			// Verifica se o usuario realmente deseja gerar a NFe em ambiente de testes
			if (_tipoAmbiente == 2) {
				// Test mode is _tipoAmbiente value 2. The default button is No, so pressing Enter
				// cancels the send.
				DialogResult retornoMsgTipoAmbiente = DialogResult.No;
				retornoMsgTipoAmbiente = MessageBox.Show(
                    "O NFe Belvebex encontra-se em ambiente de TESTES.\n"
                    + "Deseja realizar o envio utilizando essa configuração?",
                    "NFe Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

				if (retornoMsgTipoAmbiente == DialogResult.No) {
					return;
				}
			}

			// Monta estrutura do grid que vai mostrar o resumo do envio do lote
			montaGradeResumo();

			// Declaração de Variáveis
			string xmlValidado = string.Empty;
			// The envelope is left open. Each valid invoice XML is appended inside the loop, and
			// the closing tag is added only after the reader is exhausted.
			string xmlLoteTransp = string.Empty;
			// Layouts 3.10 and 4.00 get an indSinc of 0 after idLote. Any other value, including
			// 2.00, gets idLote alone. _idLote goes into the XML unchanged.
			if (ide_verProc == "3.10") {
				xmlLoteTransp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + ide_verProc + "\"><idLote>" + _idLote + "</idLote><indSinc>0</indSinc>";
			} else if (ide_verProc == "4.00") {
				xmlLoteTransp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + ide_verProc + "\"><idLote>" + _idLote + "</idLote><indSinc>0</indSinc>";
			} else {
				xmlLoteTransp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + ide_verProc + "\"><idLote>" + _idLote + "</idLote>";
			}
			// cStat and xMotivo are filled by reference by the send call. They are only shown when
			// the send does not return 103.
			string cStat = "";
			string xMotivo = "";
			string caminhoArquivo = string.Empty;
			string _serieNota = string.Empty;
			// _flagExisteErro records any failure, whether in an invoice, the batch result or a
			// later check. _flagLoteEnviado first means at least one invoice entered the envelope.
			// It is reset twice and finally means at least one invoice was confirmed by buscaNFe.
			bool _flagExisteErro = false;
			bool _flagLoteEnviado = false;
			// _statusEnvioLote holds the send result. _statusRetornoLote holds the polled
			// processing status and drives both the loop and the later per-row checks.
			int _statusEnvioLote = 0;
			int _statusRetornoLote = 0;
			// _nota and _serieNota are overwritten for every row. After the loop they hold the
			// last invoice read, and that is what the batch-level error entries report.
			int _nota = 0;
			// *****************************************************************************
			// Cria a instância do formulário de Erros de NF
			// *****************************************************************************
			_formErroNF = new FormErroNF(this);
			// Passa os parâmetros necessários nas classes de operação da NFe
			_formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);

			// Monta estrutura do gridResumoEmail
			_formErroNF.montaGradeResumo();

			// Passa os parâmetros necessários nas classes de operação da NFe
			Classe.Sessao = _sessaoAmbiente;
			OracleConnection conexao = Classe.ConexaoBanco();
			// The procedure is called by name through a command from Classe. Parameters are bound
			// by name, and the result comes back through the output cursor.
			OracleCommand cmd_XML = Classe.ConexaoComando("pkgnfe.nfe_notas_intervalo");
			cmd_XML.Connection = conexao;
			cmd_XML.CommandType = CommandType.StoredProcedure;

			cmd_XML.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			cmd_XML.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			cmd_XML.Parameters.Add("p_nota_inicial", OracleType.Number, 8).Value = Convert.ToInt32(txtNFinicial.Text);
			cmd_XML.Parameters.Add("p_nota_final", OracleType.Number, 8).Value = Convert.ToInt32(txtNFfinal.Text);
			cmd_XML.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
			// Lot 0 with a real range selects invoices by number range. btConsultaLote does the
			// reverse: it passes a 0 to 0 range and a real lot number.
			cmd_XML.Parameters.Add("p_lote", OracleType.Number, 10).Value = 0;
			cmd_XML.Parameters.Add("cur_nfe_notas_intervalo", OracleType.Cursor).Direction = ParameterDirection.Output;


			try {
				// The wait cursor stays on until the finally block, which also runs on every early
				// return inside this try.
				Cursor.Current = Cursors.WaitCursor;
				conexao.Open();
				// The reader from Classe.DBReader is replaced at once by the one from
				// ExecuteReader.
				OracleDataReader GerarResultSet_NFE = Classe.DBReader();
				GerarResultSet_NFE = cmd_XML.ExecuteReader();

				while (GerarResultSet_NFE.Read()) {
					_nota = Convert.ToInt32(GerarResultSet_NFE["nota_fiscal"].ToString());
					_serieNota = GerarResultSet_NFE["serie"].ToString();
					// enviaLote returns the invoice XML and reports failure only through
					// _flagErroNota. The flag is cleared here so the next invoice starts clean,
					// and a failed invoice is left out of the envelope.
					xmlValidado = enviaLote(_nota);
					if (_flagErroNota) {
						_flagErroNota = false;
						_flagExisteErro = true;
					} else {
						_flagLoteEnviado = true;
						// Only the exact double-quoted UTF-8 declaration is removed. This lets the
						// invoice element nest inside enviNFe, which already carries its own
						// declaration.
						xmlValidado = xmlValidado.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
						xmlLoteTransp += xmlValidado;

						if (_permiteUsoBoleto3000 == "S") {
							// Tabs split the row into columns 0 to 10: note, series, client, issue
							// date, key (_chaveNFE, read right after enviaLote), two blanks, "N",
							// titulo_padrao, then blanks. Column 9 is ticked only in this boleto
							// branch.
							_gridResumo.AddItem(_nota.ToString() + "\t" + _serieNota + "\t" + GerarResultSet_NFE["cliente"] + "\t" + GerarResultSet_NFE["emissao"] + "\t" + _chaveNFE + "\t\t\tN\t" + GerarResultSet_NFE["titulo_padrao"] + "\t\t");
							_gridResumo.SetCellCheck((_gridResumo.Rows.Count - 1), 9, CheckEnum.Checked);
						} else {
							_gridResumo.AddItem(_nota.ToString() + "\t" + _serieNota + "\t" + GerarResultSet_NFE["cliente"] + "\t" + GerarResultSet_NFE["emissao"] + "\t" + _chaveNFE + "\t\t\tN\t\t\t\t");
						}
						// Columns 6, 10 and 11 are ticked for every invoice that entered the
						// envelope.
						_gridResumo.SetCellCheck((_gridResumo.Rows.Count - 1), 6, CheckEnum.Checked);
						_gridResumo.SetCellCheck((_gridResumo.Rows.Count - 1), 10, CheckEnum.Checked);
						_gridResumo.SetCellCheck((_gridResumo.Rows.Count - 1), 11, CheckEnum.Checked);
					}
					xmlValidado = string.Empty;
				}
				xmlLoteTransp += "</enviNFe>";

				// ********************************************************************
				// Declaração de Variáveis
				// ********************************************************************
				string reciboLote = string.Empty;
				string dataReciboLote = string.Empty;
				string retornoBuscaLote = string.Empty;
				string vversao = string.Empty;
				string vambiente = string.Empty;
				string mensagemResultado = string.Empty;
				string vchavenfe = string.Empty;
				string dhRecbto = string.Empty;
				string situacaoLote = string.Empty;
				// ********************************************************************
				// Verifica se existe algum erro antes de enviar o Lote
				// ********************************************************************
				if (_flagLoteEnviado) {
					// nomeCertificado takes the current name and the issuer CNPJ. An empty result
					// stops the send before any network call, and the finally block still closes
					// the connection.
					_nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, emi_CNPJ);
					// The flag is cleared here so that, later, only invoices confirmed in the
					// per-row loop set it again.
					_flagLoteEnviado = false;
					if (_nomeCertificadoEmpresa == string.Empty) {
						MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						return;
					}
					// Realiza o envio de lote dependendo da versão do layout
					if (ide_verProc == "2.00") {
						// Layout 2.00 passes the envelope by reference to EnviaLote2G. Other
						// layouts pass it by value, with an extra 0 argument, to EnviaLoteV3. Both
						// calls return the receipt and its date by reference.
						_statusEnvioLote = util2G.EnviaLote2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, ide_verProc, ref xmlLoteTransp, ref cStat, ref xMotivo, ref reciboLote, ref dataReciboLote, ref vversao, _proxy, _usuario, _senha, _licenca_biblioteca);
					} else {
						_statusEnvioLote = util2G.EnviaLoteV3(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, ide_verProc, xmlLoteTransp, 0, ref cStat, ref xMotivo, ref reciboLote, ref dataReciboLote, ref vversao, _proxy, _usuario, _senha, _licenca_biblioteca);
					}

					// Retorno 103 - Lote Enviado com Sucesso
					if (_statusEnvioLote == 103) {
						// The loop repeats only while the status is 105 and the user keeps
						// choosing Yes. Every pass polls again with the same receipt.
						do {
							if (ide_verProc == "2.00") {
								retornoBuscaLote = util2G.BuscaLote2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, ide_verProc, ref vambiente, ref _statusRetornoLote, ref mensagemResultado, reciboLote, ref vchavenfe, ref dhRecbto, _proxy, _usuario, _senha);
							} else {
								retornoBuscaLote = util2G.BuscaLoteV3(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, ide_verProc, ref vambiente, ref _statusRetornoLote, ref mensagemResultado, reciboLote, ref vchavenfe, ref dhRecbto, _proxy, _usuario, _senha);
							}
							// Aguarda 5 segundos e faz uma nova busca
							// *************************************************************************
							// Verifica se houve erro
							// ************************************************************************
							if (_statusRetornoLote > 106 && _statusRetornoLote < 1000) {
								situacaoLote = "R";
								caminhoArquivo = string.Empty;
								caminhoArquivo = criaArquivo(string.Empty, retornoBuscaLote);
								_formErroNF.dadosGradeResumo(_nota, _serieNota, "Não foi possível validar o Lote. " + reciboLote, mensagemResultado, caminhoArquivo);
								_flagExisteErro = true;
							} else if (_statusRetornoLote >= 999) {
								situacaoLote = "E";
								caminhoArquivo = string.Empty;
								caminhoArquivo = criaArquivo(string.Empty, retornoBuscaLote);
								_formErroNF.dadosGradeResumo(_nota, _serieNota, "Não foi possível validar o Lote. " + reciboLote, mensagemResultado, caminhoArquivo);
								_flagExisteErro = true;
							} else if (_statusRetornoLote == 104) {
								situacaoLote = "A";
							} else if (_statusRetornoLote == 105) {
								// On Yes the thread sleeps five seconds, blocking the form, and
								// the loop polls again. On No the status is forced to 0 to leave
								// the loop, and the lot is marked "P" for pending.
								DialogResult novaBusca = DialogResult.No;
								novaBusca = MessageBox.Show("Lote enviado com sucesso, porém não processado.\n Deseja realizar uma nova busca de processamento?", "NFe Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
								// Sim
								if (novaBusca == DialogResult.Yes) {
									Thread.Sleep(5000);
								} else {
									_statusRetornoLote = 0;
									situacaoLote = "P";
								}
							}
						} while (_statusRetornoLote == 105);
					} else {
						// Cria o arquivo para gravar os dados do erro
						caminhoArquivo = string.Empty;
						// The log file is named from the last invoice read and the form's
						// _numeroSerie. It stores the whole envelope that was submitted.
						caminhoArquivo = criaArquivo(_nota + "-" + _numeroSerie, xmlLoteTransp);
						_formErroNF.dadosGradeResumo(_nota, _serieNota, "Erro ao enviar o lote. " + xMotivo, (xMotivo + "   " + cStat), caminhoArquivo);
						// Exibe no formulário de erros de NFe
						_formErroNF.ShowDialog();
						try {
							// Any error while disposing the grid is ignored so the failure message
							// below is still shown.
							_gridResumo.Dispose();
						} catch {
						}
						MessageBox.Show("Não foi Possível Enviar o Lote." + vambiente + "\nVerifique o Log de erros em " + caminhoArquivo + ".", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						situacaoLote = "N";
						return;
					}
					_flagLoteEnviado = false;

					// Faz a atualizaçao da situação no banco de dados
					int ultimaLinha = _gridResumo.Rows.Count - 1;
					// Row 0 of _gridResumo is the header, so data rows run from 1 to Rows.Count -
					// 1. A removed row shifts the rest up, which is why i and ultimaLinha are both
					// decreased. With three rows and row 1 removed, i becomes 0 and then 1 again,
					// and ultimaLinha drops to 2.
					for (int i = 1; i <= ultimaLinha; i++) {
						_nota = Convert.ToInt32(_gridResumo.GetData(i, 0).ToString());
						_serieNota = _gridResumo.GetData(i, 1).ToString();
						// A fresh connection is taken for each row and passed to
						// Classe.ExecutaDML.
						OracleConnection conexao2 = Classe.ConexaoBanco();
						// Text values are quoted after escapaAspas doubles their apostrophes, and
						// numbers are appended as they are. Each row gets nfe_autorizada reset to
						// 'N' and lote_nfe_autorizado set to the situacaoLote letter.
						string sqlUpdate = "UPDATE coml_nota " + " SET nome_certificado_nfe = '" + escapaAspas(_nomeCertificadoEmpresa) + "', " + " lote_recibo_id = '" + escapaAspas(reciboLote) + "', " + " lote_recibo_data = '" + escapaAspas(dataReciboLote) + "', nfe_autorizada = 'N', LOTE_NUMERO = " + _idLote + ", lote_nfe_autorizado = '" + escapaAspas(situacaoLote) + "'" + " WHERE empresa = " + _empresa + " AND filial = " + _filial + " AND nota_fiscal = " + _nota + " AND serie = '" + escapaAspas(_serieNota) + "'";
						// A failed update stops the loop. Rows before it stay updated, and later
						// rows are not touched.
						if (!Classe.ExecutaDML(conexao2, sqlUpdate)) {
							MessageBox.Show("Não foi possível realizar a gravação do Lote Nº " + _idLote + " para a Nota Fiscal " + _gridResumo.GetData(i, 0) + ": " + sqlUpdate, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
							return;
						}

						// Invoices are checked one by one only when the lot was processed with
						// 104. A true flagDuplicidade keeps the row and puts buscaNFe's message in
						// column 5. A false one counts as an error and removes the row.
						if (_statusRetornoLote == 104) {
							string msg = string.Empty;
							bool flagDuplicidade = false;
							msg = buscaNFe(_nota, _serieNota, out flagDuplicidade);
							// Exibe no formulário de erros de NFe
							if (!flagDuplicidade) {
								_flagExisteErro = true;
								_gridResumo.RemoveItem(i);
								i -= 1;
								ultimaLinha -= 1;
							} else {
								_gridResumo.SetData(i, 5, msg);
								_flagLoteEnviado = true;
							}
						}
					}
				} else {
					// Existe notas fiscais com erros
					MessageBox.Show("Não foi possível enviar o Lote de Notas Fiscais.\nVerifique as observações listadas e tente novamente.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					_formErroNF.ShowDialog();
					return;
				}
				// A pending "P" lot without errors ends silently. With errors, the wording depends
				// on whether any invoice was confirmed after processing.
				if (!_flagExisteErro) {
					if (situacaoLote != "P") {
						MessageBox.Show("Lote Validado com Sucesso.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
				} else if (_flagLoteEnviado) {
					MessageBox.Show("Lote enviado com sucesso.\nMas existem notas fiscais com inconsistências.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					// Exibe no formulário de erros de NFe
					_formErroNF.ShowDialog();
				} else {
					MessageBox.Show("Falha na Validação do lote.\nExistem notas fiscais com inconsistências.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					// Exibe no formulário de erros de NFe
					_formErroNF.ShowDialog();
				}
			} catch (Exception err) {
				// The catch disposes and closes too, and the finally block then runs the same
				// calls again.
				cmd_XML.Dispose();
				conexao.Close();
				conexao.Dispose();
				MessageBox.Show(err.Message + "\nNão foi possível buscar Lote de Notas Fiscais.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			} finally {
				cmd_XML.Dispose();
				conexao.Close();
				conexao.Dispose();
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Duplica as aspas simples de um valor usado em texto SQL
		/// </summary>
		private static string escapaAspas(string valor)
		{
			// A null value becomes an empty string. Otherwise each apostrophe is doubled, so
			// D'AGUA becomes D''AGUA inside a quoted SQL literal.
			return valor == null ? string.Empty : valor.Replace("'", "''");
		}

		/// <summary>
		/// Every typed key other than a digit or Backspace is marked handled, so the text box never
		/// receives it.
		/// </summary>
		private void txtNFfinal_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Aceita somente números para os campos de intervalo de emissão
			if (!(char.IsDigit(e.KeyChar)) & e.KeyChar != (char)Keys.Back) {
				e.Handled = true;
			}
		}

		/// <summary>
		/// Método para consultar o resumo notas fiscais eletrônicas de um determinado lote
		/// </summary>
		/// <remarks></remarks>
		private void btConsultaLote_Click(System.Object sender, System.EventArgs e)
		{
			// A 0 to 0 range plus the lot number chosen in the combo box is what the procedure
			// receives here.
			int idNotaInicial = 0;
			int idNotaFinal = 0;
			int idLote = Convert.ToInt32(cbConsultaLote.SelectedItem.ToString());

			// Monta estrutura do grid que vai mostrar o resumo do envio do lote
			montaGradeResumo();
			// The rebuilt grid is placed on the lot summary panel, unlike the send, which does not
			// add it here.
			painelResumoNFeLote.Controls.Add(_gridResumo);

			// Passa os parâmetros necessários nas classes de operação da NFe
			Classe.Sessao = _sessaoAmbiente;
			OracleConnection conexao = Classe.ConexaoBanco();
			OracleCommand cmd_XML = Classe.ConexaoComando("pkgnfe.nfe_notas_intervalo");
			cmd_XML.Connection = conexao;
			cmd_XML.CommandType = CommandType.StoredProcedure;

			cmd_XML.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			cmd_XML.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			cmd_XML.Parameters.Add("p_nota_inicial", OracleType.Number, 8).Value = idNotaInicial;
			cmd_XML.Parameters.Add("p_nota_final", OracleType.Number, 8).Value = idNotaFinal;
			cmd_XML.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
			cmd_XML.Parameters.Add("p_lote", OracleType.Number, 10).Value = idLote;
			cmd_XML.Parameters.Add("cur_nfe_notas_intervalo", OracleType.Cursor).Direction = ParameterDirection.Output;


			// *****************************************************************************
			// Cria a instância do formulário de Erros de NF
			// *****************************************************************************
			_formErroNF = new FormErroNF(this);
			// Passa os parâmetros necessários nas classes de operação da NFe
			_formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);

			// Monta estrutura do grid de Erro NF-e
			_formErroNF.montaGradeResumo();

			// Declarações de variáveis
			bool erroGrade = false;

			try {
				Cursor.Current = Cursors.WaitCursor;
				conexao.Open();
				OracleDataReader GerarResultSet_NFE = Classe.DBReader();
				GerarResultSet_NFE = cmd_XML.ExecuteReader();

				while (GerarResultSet_NFE.Read()) {
					string _serie = GerarResultSet_NFE["serie"].ToString();
					string _chaveNFeOut = GerarResultSet_NFE["chave_nfe"].ToString();
					int _notaFiscal = Convert.ToInt32(GerarResultSet_NFE["nota_fiscal"].ToString());
					bool flagDuplicidade = false;
					// Each invoice of the lot is checked with buscaNFe. Only rows with a true flag
					// are shown, with the message in column 5, "N" in column 7 and column 6
					// ticked. Other rows only set erroGrade.
					string msg = buscaNFe(_notaFiscal, _serie, out flagDuplicidade);

					if (flagDuplicidade) {
						_gridResumo.AddItem(_notaFiscal.ToString() + "\t" + _serie + "\t" + GerarResultSet_NFE["cliente"] + "\t" + GerarResultSet_NFE["emissao"] + "\t" + _chaveNFeOut + "\t" + msg + "\t\tN");
						_gridResumo.SetCellCheck((_gridResumo.Rows.Count - 1), 6, CheckEnum.Checked);
					} else {
						erroGrade = true;
					}
				}

				// A single invoice without a true flag is enough to report the lot as
				// inconsistent.
				if (erroGrade) {
					MessageBox.Show("Lote com inconsistências.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					_formErroNF.ShowDialog();
				} else {
					MessageBox.Show("Lote Validado com Sucesso.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			} catch (Exception err) {
				cmd_XML.Dispose();
				conexao.Close();
				conexao.Dispose();
				MessageBox.Show(err.Message + "Não foi possível obter o intervalo de Notas Fiscais", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} finally {
				cmd_XML.Dispose();
				conexao.Close();
				conexao.Dispose();
			}
		}

		/// <summary>
		/// Botão para gerar o XML do arquivo de inutilização e cancelamento.
		/// </summary>
		/// <remarks></remarks>
		private void btGerarXMLCancelamento_Click(System.Object sender, System.EventArgs e)
		{
			FormGerarXMLcancelamento formGerarXMLcancelamento = new FormGerarXMLcancelamento(this);
			// The dialog is modal. Its flagRetornoCanc, NotaFiscal and Serie are read before the
			// finally block disposes the form.
			formGerarXMLcancelamento.ShowDialog();
			int _notaCanc = 0;
			string _serieCanc = string.Empty;

			// Aborta somente quando o formulário não retorna a nota fiscal
			try {
				if (formGerarXMLcancelamento.flagRetornoCanc == true) {
					_notaCanc = formGerarXMLcancelamento.NotaFiscal;
					_serieCanc = formGerarXMLcancelamento.Serie;
				} else {
					// Returning here still runs the finally block below, so the dialog is disposed
					// either way.
					return;
				}
			} catch (Exception err) {
				MessageBox.Show("Não foi possível Gerar o Arquivo XML de Cancelamento - Inutilização." + "\n\n" + err.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} finally {
				formGerarXMLcancelamento.Dispose();
			}


			// Verifica se a Nota Fiscal foi autorizada
			Classe.Sessao = _sessaoAmbiente;
			// The same invoice is looked up twice: as an authorized note here, and as an
			// inutilizada note further on. An invoice found by only one lookup gives one success
			// message and one not-found warning.
			OracleConnection conexao = Classe.ConexaoBanco();
			OracleCommand command = new OracleCommand();
			try {
				command.Connection = conexao;
				command.CommandType = CommandType.Text;
				// Unlike the batch update, these values go in as bound parameters.
				command.CommandText = "SELECT xml_cancelamento FROM coml_nota WHERE empresa = :p_empresa AND filial = :p_filial AND nfe_autorizada = 'S' AND situacao = 1 AND nota_fiscal = :p_nota_fiscal AND serie = :p_serie";
				command.Parameters.AddWithValue(":p_empresa", _empresa);
				command.Parameters.AddWithValue(":p_filial", _filial);
				command.Parameters.AddWithValue(":p_nota_fiscal", _notaCanc);
				command.Parameters.AddWithValue(":p_serie", _serieCanc);
				conexao.Open();
				OracleDataReader dr = Classe.DBReader();
				dr = command.ExecuteReader();

				if (dr.Read()) {
					// ************************************************************
					// Verifica se a Pasta já existe
					// ************************************************************
					string _pastaXMLCancelamento = _pastaNFE + "XML de Cancelamento";
					// _pastaNFE is joined without a separator, so it must already end with one for
					// the subfolder to land inside it.
					if (!Directory.Exists(_pastaXMLCancelamento)) {
						Directory.CreateDirectory(_pastaXMLCancelamento);
					}
					// Verifica se o arquivo já existe, caso sim deleta.
					string diretorio = _pastaXMLCancelamento + "\\Canc_" + _notaCanc + "_" + _serieCanc + ".xml";

					// Grava o arquivo em disco
					FileStream _arquivoXMLCancelamento = new FileStream(diretorio, FileMode.Create);
					// FileMode.Create replaces any file already at this path with the first column
					// of the row, written as UTF-8.
					StreamWriter _gravarXML = new StreamWriter(_arquivoXMLCancelamento, Encoding.UTF8);

					// Grava o arquivo
					_gravarXML.Write(dr[0].ToString());
					_gravarXML.Flush();
					// Closing the writer also closes the underlying stream. The next line closes
					// it again.
					_gravarXML.Close();
					_arquivoXMLCancelamento.Close();
					MessageBox.Show("Arquivo XML de Cancelamento gerado com Sucesso em:" + "\n\n"
                        + _pastaXMLCancelamento + ".", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

					// Pergunta se o usuario deseja enviar o XML de Cancelamento por e-mail
					DialogResult question = MessageBox.Show("Gostaria de enviar e-mail com o XML de cancelamento?", "Envio E-mail", MessageBoxButtons.YesNo);
					// Sim, deseja enviar email
					if (question == DialogResult.Yes) {
						// dadosRemetenteEmail and dadosDestinatarioEmail each return false when
						// their data cannot be used. The sender and recipient name, CNPJ and key
						// fields placed in the body below are read here, not set.
						email = new System.Net.Mail.MailMessage();
						// **********************************************************************
						// Busca os dados parametrizados do Remetente (E-mail da Empresa)
						// **********************************************************************
						if (dadosRemetenteEmail()) {

							// **********************************************************************
							// Busca os dados parametrizados do Destinatario (E-mail Cliente)
							// **********************************************************************
							if (dadosDestinatarioEmail(_notaCanc.ToString(), _serieCanc)) {
								// Tenta realizar o envio de E-mail com o XML de Cancelamento
								// ******************************************************************
								try {
									email.Subject = "NFe - XML Cancelamento " + _notaCanc.ToString() + "_" + _serieCanc + " - " + nomeRazaoRemetente;
									email.IsBodyHtml = true;
									email.Body = "<font face='calibri'>Prezado (a)<br><br>Em Anexo segue XML de Cancelamento de NFe, da Empresa:<br><b>" + nomeRazaoRemetente + "<br>CNPJ: " + cnpjEmpresaRemetente + "</b><br><br>Para a Empresa:<br><b>" + nomeDestinatario + "<br>CNPJ: " + cnpjDestinatario + "</b><br><br>Número da NFe: " + _notaCanc + "<br>Série da NFe: " + _serieCanc + "<br><br>Chave de Acesso: <b>" + chaveDestinatario + "</b><br><br>" + "<p align='justify'> Caso seja necessário a mudança do e-mail para enviar a NFe, favor responder este e-mail, informando o novo e-mail para mudança.</p>" + "<p align='justify'>Para verificar a validade da assinatura e autenticidade do arquivo XML o destinatário tem à disposição o aplicativo \"visualizador\", desenvolvido pela Receita Federal do Brasil - disponível na opção \"download\" do Portal Nacional da NF-e (<a href='www.nfe.fazenda.gov.br'>www.nfe.fazenda.gov.br</a>). Tanto o emitente, quanto o destinatário da NF-e deverão conservar a NF-e e CCe em arquivo XML pelo prazo previsto na legislação, para apresentação ao fisco quando solicitado, e utilizar o código \"55\" na escrituração da NF-e para identificar o modelo.</p>" + "<p>Nota eletrônica gerada por Belvebex® Tecnologia - <a href='www.belvebex.com.br'>www.belvebex.com.br</a>.</p><br>Atenciosamente<br><br>" + "___________________________________________<br><b>" + nomeFantasiaRemetente + "</b><br>" + nomeRazaoRemetente + "<br>" + cnpjEmpresaRemetente + "<br>" + foneEmpresaRemetente + ".</font>";

									// Declara a ATTACHMENT que enviara o arquivo XML de Cancelamento como anexo
									Attachment anexoEmail_Cancel;
									// Attachments are cleared before the saved file is attached by
									// its path, so only this XML is sent.
									email.Attachments.Clear();
									anexoEmail_Cancel = new Attachment(diretorio);
									email.Attachments.Add(anexoEmail_Cancel);
									smtp.Send(email);
									MessageBox.Show("E-mail do XML de cancelamento enviado com sucesso!.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
								} catch (Exception err) {
									// The failure text is also kept in resumoEmail.
									resumoEmail = err.Message;
									MessageBox.Show(err.Message);
								} finally {
									// Disposing the message also disposes its attachments, which
									// releases the XML file.
									email.Dispose();
								}
							} else {
								MessageBox.Show("1.1 Erro ao enviar XML de cancelamento (E-mail destinatario inválido).", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						} else {
							MessageBox.Show("1.2 Erro ao enviar XML de cancelamento (E-mail remetente inválido).", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				} else {
					MessageBox.Show("A Nota Fiscal informada não se encontra na relação de Notas Fiscais Canceladas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			} catch (Exception err) {
				MessageBox.Show("Não foi possível Gerar o Arquivo XML de Cancelamento." + "\n\n" + err.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} finally {
				command.Dispose();
				conexao.Close();
				conexao.Dispose();
			}


			// Verifica se a Nota Fiscal foi inutilizada
			Classe.Sessao = _sessaoAmbiente;
			// The same variables are reused for the second lookup, against rows whose
			// nf_inutilizada is 'S'.
			conexao = Classe.ConexaoBanco();
			command = new OracleCommand();
			try {
				command.Connection = conexao;
				command.CommandType = CommandType.Text;
				// The XML is also read from the xml_cancelamento column for inutilizada notes.
				command.CommandText = "SELECT xml_cancelamento FROM coml_nota WHERE empresa = :p_empresa AND filial = :p_filial AND nf_inutilizada = 'S' AND situacao = 1 AND nota_fiscal = :p_nota_fiscal AND serie = :p_serie";
				command.Parameters.AddWithValue(":p_empresa", _empresa);
				command.Parameters.AddWithValue(":p_filial", _filial);
				command.Parameters.AddWithValue(":p_nota_fiscal", _notaCanc);
				command.Parameters.AddWithValue(":p_serie", _serieCanc);
				conexao.Open();
				OracleDataReader dr = Classe.DBReader();
				dr = command.ExecuteReader();

				if (dr.Read()) {
					// ************************************************************
					// Verifica o diretório padrão da Belvebex na máquina do usuário
					// ************************************************************
					string _pastaXMLCancelamento = _pastaNFE + "XML de Inutilização";
					if (!Directory.Exists(_pastaXMLCancelamento)) {
						Directory.CreateDirectory(_pastaXMLCancelamento);
					}
					// Verifica se o arquivo já existe, caso sim deleta.
					string diretorio = _pastaXMLCancelamento + "\\Inut_" + _notaCanc + "_" + _serieCanc + ".xml";

					// Grava o arquivo em disco
					FileStream _arquivoXMLCancelamento = new FileStream(diretorio, FileMode.Create);
					// As above, the file is created or replaced and then written as UTF-8.
					StreamWriter _gravarXML = new StreamWriter(_arquivoXMLCancelamento, Encoding.UTF8);

					// Grava o arquivo
					_gravarXML.Write(dr[0].ToString());
					_gravarXML.Flush();
					_gravarXML.Close();
					_arquivoXMLCancelamento.Close();
					MessageBox.Show("Arquivo XML de Inutilização gerado com Sucesso em:" + "\n\n"
                        + _pastaXMLCancelamento + ".", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

				} else {
					MessageBox.Show("A Nota Fiscal informada não se encontra na relação de Notas Fiscais Inutilizadas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			} catch (Exception err) {
				MessageBox.Show("Não foi possível Gerar o Arquivo XML de Inutilização." + "\n\n" + err.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} finally {
				command.Dispose();
				conexao.Close();
				conexao.Dispose();
			}
		}
		/// <summary>
		/// Fecha o painel de resumo de emails
		/// </summary>
		/// <remarks></remarks>
		private void btFecharResumoEmail_Click(System.Object sender, System.EventArgs e)
		{
			// Oculta o painel de resumo de E-mail e habilita os botões do formulário
			try {
				// gridEmail is disposed, not just hidden, so whatever shows the panel next needs a
				// new grid.
				panelResumoEmail.Visible = false;
				gridEmail.Dispose();
				painelMenuNFeLote.Enabled = true;
			} catch (Exception err) {
				MessageBox.Show("Não foi possível fechar a Grade de Resumo de E-mails." + "\n\n" + err.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Salvar o resumo de emails em Excel
		/// </summary>
		/// <remarks></remarks>
		private void btSalvarResumoEmail_Click(System.Object sender, System.EventArgs e)
		{
			try {
				// The default file name and filter are set before each dialog opens.
				DialogoBox.FileName = "ResumoEmail.xls";
				DialogoBox.Filter = "Arquivos de Excel |*.xls";

				// The single & evaluates both sides, but the dialog is shown first, so FileName is
				// read after the user picks a path.
				if (DialogoBox.ShowDialog() == DialogResult.OK & DialogoBox.FileName.Length > 0) {
					// SaveExcel writes the grid's current contents to the chosen path.
					gridEmail.SaveExcel(DialogoBox.FileName);
					MessageBox.Show("Conteúdo da Grade de Resumo Salvo com Sucesso!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			} catch (Exception err) {
				MessageBox.Show("Não foi possível salvar o conteúdo da Grade de Resumo de E-mails." + "\n\n" + err.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
