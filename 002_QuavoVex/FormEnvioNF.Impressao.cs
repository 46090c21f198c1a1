/*
 * Runs the batch actions on the invoice rows in _gridResumo: sending each note by e-mail,
 * generating PDFs through the external rwrun60.exe report runner, exporting XML, printing, and
 * starting a new batch. Each handler walks the grid from row 1 and reads checkbox columns to
 * decide which rows are selected: column 6 is the note, 9 the boleto, and 10 and 11 are extra
 * flags used only by the e-mail handler. The e-mail handler expects PDF files named after the note
 * and series to already exist in _pastaNFE. It then chains geraXml, criarArquivoZip,
 * dadosDestinatarioEmail, enviarEmail and salvaDataEnvioEmail. When one of those helpers reports
 * failure, its reason is read from the shared resumoEmail field.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using C1.Win.C1FlexGrid;
using C1.Win.C1Input;
using ClasseBelvebex;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using RestSharp;
using Belvebex;
using QuavoVex.Properties;
using File = System.IO.File;

namespace QuavoVex
{
	public partial class FormEnvioNF : Form
	{
		/// <summary>
		/// Processes every selected row independently and records one status line per note in
		/// gridEmail, so a failing note does not stop the rest of the batch.
		/// </summary>
		private void btEnviarEmail_Click(object sender, EventArgs e)
		{
			string controleNFe = string.Empty;
			string controleBoleto = string.Empty;
			this.NfeRepresSelecionado = string.Empty;
			this.NfeTranspSelecionado = string.Empty;
			bool algumaSelecionada = false;
			string pastaDestino = this._pastaNFE + "\\";
			// Index of the gridEmail row that receives status text; it is advanced once per
			// selected note, in step with the AddItem call that appends that row.
			int linhaEmail = 0;
			// Runs before the try block, so an early return here skips the finally block; the zip
			// folder must exist before criarArquivoZip is called inside the loop.
			if (!this.criaPastaArquivosZip())
			{
				MessageBox.Show("Não foi possível criar a pasta 'ArquivosZip' em " + pastaDestino + "\nCrie a pasta manualmente no endereço indicado e repita o processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				// A single MailMessage is shared by every note in the batch; its recipients are
				// cleared before each note, and it is disposed in the finally block.
				this.email = new MailMessage();
				this.lbMensagemStatus.Text = "Buscando Dados do Remetente...";
				if (!this.dadosRemetenteEmail())
				{
					MessageBox.Show("Não é possível o Envio de E-mails!\n\n" + this.resumoEmail, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				else
				{
					this.montaGradeEmail();
					for (int i = 1; i < this._gridResumo.Rows.Count; i++)
					{
						controleNFe = this._gridResumo.GetCellCheck(i, 6).ToString();
						controleBoleto = this._gridResumo.GetCellCheck(i, 9).ToString();
						this.NfeRepresSelecionado = this._gridResumo.GetCellCheck(i, 10).ToString();
						this.NfeTranspSelecionado = this._gridResumo.GetCellCheck(i, 11).ToString();
						// A checked boleto, representative or carrier box forces the row to count
						// as selected. For example, with column 6 unchecked and column 11 checked,
						// controleNFe becomes "Checked" and the note is still sent.
						if (controleBoleto == "Checked")
						{
							controleNFe = "Checked";
						}
						if (this.NfeRepresSelecionado == "Checked")
						{
							controleNFe = "Checked";
						}
						if (this.NfeTranspSelecionado == "Checked")
						{
							controleNFe = "Checked";
						}
						if (controleNFe == "Checked")
						{
							algumaSelecionada = true;
							string nota = this._gridResumo.GetData(i, 0).ToString();
							string serie = this._gridResumo.GetData(i, 1).ToString();
							linhaEmail++;
							// This per-note try catches any exception and writes its message into
							// that note's gridEmail row, then moves on to the next row.
							try
							{
								this.gridEmail.AddItem(nota + "\t" + serie + "\tAguarde, Processando E-mail...");
								this.lbMensagemStatus.Text = "Preparando Arquivos para o E-mail...";
								// Each precondition is checked in this order: note PDF, boleto PDF
								// (only when column 9 is checked), XML, zip, recipient data. The
								// first failure writes its reason into column 2, and the note is
								// not sent.
								if (!File.Exists(pastaDestino + "\\" + nota + "_" + serie + "_NF.pdf"))
								{
									this.gridEmail.SetData(linhaEmail, 2, "Falha no Envio. É necessária a geração do arquivo PDF desta nota para o envio do E-mail.");
								}
								else
								{
									if (controleBoleto == "Checked" && !File.Exists(pastaDestino + "\\" + nota + "_" + serie + "_BoletoNF .pdf"))
									{
										this.gridEmail.SetData(linhaEmail, 2, "Falha no Envio. É necessária a geração do arquivo PDF deste boleto para o envio do E-mail.");
									}
									else
									{
										if (!this.geraXml(nota, serie, pastaDestino))
										{
											this.gridEmail.SetData(linhaEmail, 2, "Falha no Envio. Não foi possível gerar o Arquivo XML.");
										}
										else
										{
											if (!this.criarArquivoZip(nota, serie, pastaDestino, controleBoleto))
											{
												this.gridEmail.SetData(linhaEmail, 2, "Falha no Envio. " + this.resumoEmail);
											}
											else
											{
												this.lbMensagemStatus.Text = "Buscando Dados do Destinatário...";
												// Recipient fields are reset for every note so
												// addresses from the previous note are not carried
												// into the next message.
												this.emailDestinatario = string.Empty;
												this.email.To.Clear();
												this.email.CC.Clear();
												if (!this.dadosDestinatarioEmail(nota, serie))
												{
													this.gridEmail.SetData(linhaEmail, 2, this.resumoEmail);
												}
												else
												{
													this.lbMensagemStatus.Text = "Enviando o E-mail...";
													if (!this.enviarEmail(nota, serie, controleBoleto))
													{
														this.gridEmail.SetData(linhaEmail, 2, "Falha no Envio. " + this.resumoEmail);
													}
													else if (this.salvaDataEnvioEmail(nota, serie))
													{
														this.gridEmail.SetData(linhaEmail, 2, "E-mail enviado com Sucesso!");
														// Replaces the first 21 characters of column 5 with
														// the new prefix. With a ten-character short date,
														// "E-mail:   " (10) plus the date (10) plus "." (1)
														// gives exactly 21. Text shorter than 21 characters
														// throws here, and the per-note catch then shows
														// that message.
														this._gridResumo.SetData(i, 5, "E-mail:   " + DateTime.Now.ToShortDateString() + "." + this._gridResumo.GetData(i, 5).ToString().Substring(21));
														this._gridResumo.SetCellImage(i, 5, Resources.enviado);
													}
													else
													{
														this.gridEmail.SetData(linhaEmail, 2, "E-mail enviado com sucesso, " + this.resumoEmail);
													}
												}
											}
										}
									}
								}
							}
							catch (Exception ex)
							{
								this.gridEmail.SetData(linhaEmail, 2, ex.Message);
							}
						}
					}
					// When no row was selected, gridEmail is disposed and the summary panel is
					// never shown.
					if (!algumaSelecionada)
					{
						this.gridEmail.Dispose();
						MessageBox.Show("Selecione as Notas que deseja enviar por E-mail.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else
					{
						// The batch menu stays disabled while the e-mail summary panel is visible.
						this.painelMenuNFeLote.Enabled = false;
						this.panelResumoEmail.Visible = true;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				this.email.Dispose();
				this.lbMensagemStatus.Text = "";
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Starts one report run per selected row, writing the DANFE as PDF to _pastaNFE plus note,
		/// _numeroSerie and "_NF.pdf". The series comes from _numeroSerie, not from grid column 1.
		/// </summary>
		private void btGerarPDFlote_Click(object sender, EventArgs e)
		{
			string nomeRelatorio = "";
			string filename = "rwrun60.exe";
			bool gerar = false;
			char aspas = Convert.ToChar(34);
			// An empty grid is rejected here; a grid holding only row 0 passes this check, selects
			// nothing, and ends with the "select at least one note" message.
			if (this._gridResumo.Rows.Count == 0)
			{
				MessageBox.Show("Informe pelo menos uma nota para Gerar o PDF.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			// _tipoLayout picks the report module: 1 gives rel_danfe_lote.rep, 2 gives
			// rel_danfe_2.rep, and any other value aborts before anything runs.
			if (this._tipoLayout == 1)
			{
				nomeRelatorio = "rel_danfe_lote.rep";
			}
			else
			{
				if (this._tipoLayout != 2)
				{
					MessageBox.Show("O layout de impressão precisa ser do tipo 1 ou 2, verifique no cadastro de empresa.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
				nomeRelatorio = "rel_danfe_2.rep";
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				string controleNFe = string.Empty;
				string controleBoleto = string.Empty;
				string nota = string.Empty;
				string tituloPadrao = string.Empty;
				// Set to "S" before the loop and to "N" after the first boleto, so only the first
				// ImprimirBoleto call in a batch sees "S".
				this._selecionarconta = "S";
				for (int i = 1; i < this._gridResumo.Rows.Count; i++)
				{
					controleNFe = this._gridResumo.GetCellCheck(i, 6).ToString();
					controleBoleto = this._gridResumo.GetCellCheck(i, 9).ToString();
					nota = this._gridResumo.GetData(i, 0).ToString();
					if (controleBoleto == "Checked")
					{
						controleNFe = "Checked";
					}
					if (controleNFe == "Checked")
					{
						gerar = true;
						// aspas is the double-quote character; it wraps DESNAME so a folder path
						// containing spaces stays a single argument.
						string paramRel = " module='" + this.Classe.PathBelvebex() + nomeRelatorio + "' USERID='" + this._StringConexao + "'  p_empresa=" + this._empresa + " p_filial=" + this._filial + " p_login=" + this._usuarioAmbiente + " p_nota_fiscal='" + nota + "' P_ORIGEM=3000 p_serie='" + this._numeroSerie + "' DESTYPE=FILE  DESFORMAT=PDF MODE=DEFAULT  PRINTJOB=NO DESNAME=" + aspas + this._pastaNFE + nota + "_" + this._numeroSerie + "_NF.pdf" + aspas;
						paramRel += " PARAMFORM='NO' ";
						// Process.Start returns without waiting for the report. The fixed 8-second
						// pause spaces the runs apart and blocks the form, so five selected notes
						// take at least 40 seconds.
						Process.Start(filename, paramRel);
						Thread.Sleep(8000);
					}
					if (controleBoleto == "Checked")
					{
						gerar = true;
						tituloPadrao = this._gridResumo.GetData(i, 8).ToString();
						this.GerarPDF = true;
						this.ImprimirBoleto(tituloPadrao, nota, this._numeroSerie);
						this._selecionarconta = "N";
					}
				}
				if (gerar)
				{
					// The wording says files "are being generated" because the started report
					// processes may still be running when this message appears.
					MessageBox.Show("Os Arquivos PDF estão sendo gerados na pasta " + this._pastaNFE + ".\nAguarde a finalização do processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else
				{
					MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo PDF.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Exports XML only for rows with column 6 checked; boleto and other flags are ignored
		/// here.
		/// </summary>
		private void btXMLDanfe_Click(object sender, EventArgs e)
		{
			string pastaDestino = this._pastaNFE + "\\";
			string notasComFalha = string.Empty;
			bool xmlGerado = false;
			bool algumaSelecionada = false;
			string controleNFe = string.Empty;
			try
			{
				if (!Directory.Exists(pastaDestino))
				{
					Directory.CreateDirectory(pastaDestino);
				}
			}
			catch
			{
				MessageBox.Show("Não foi possível criar a pasta: " + this._pastaNFE + ".\nFavor criar manualmente.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				for (int i = 1; i < this._gridResumo.Rows.Count; i++)
				{
					controleNFe = this._gridResumo.GetCellCheck(i, 6).ToString();
					if (controleNFe == "Checked")
					{
						algumaSelecionada = true;
						string nota = this._gridResumo.GetData(i, 0).ToString();
						string serie = this._gridResumo.GetData(i, 1).ToString();
						if (!this.geraXml(nota, serie, pastaDestino))
						{
							// Failed note numbers are joined with ", "; the trailing two
							// characters are cut before display. For example, "101, 205, " becomes
							// "101, 205".
							notasComFalha = notasComFalha + nota + ", ";
						}
						else
						{
							xmlGerado = true;
						}
					}
				}
				if (!algumaSelecionada)
				{
					MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo XML.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else if (xmlGerado)
				{
					if (notasComFalha.Length >= 1)
					{
						MessageBox.Show("Os Arquivos XML estão sendo gerados na pasta " + this._pastaNFE + ".\n\nPorém não foi possível gerar o Arquivo XML da(s) nota(s) " + notasComFalha.Substring(0, notasComFalha.Length - 2) + ".", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					}
					else
					{
						MessageBox.Show("Arquivo XML gerado na pasta " + this._pastaNFE + ".", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
				}
				else
				{
					MessageBox.Show("Não foi possível gerar o Arquivo XML.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Unlike PDF generation, all selected notes go to a single report run as one
		/// comma-separated p_nota_fiscal list.
		/// </summary>
		private void btImprimir_Click(object sender, EventArgs e)
		{
			string nomeRelatorio = "";
			if (this._tipoLayout == 1)
			{
				nomeRelatorio = "rel_danfe_lote.rep";
			}
			else
			{
				if (this._tipoLayout != 2)
				{
					MessageBox.Show("O layout de impressão precisa ser do tipo 1 ou 2, verifique no cadastro de Empresa.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
				nomeRelatorio = "rel_danfe_2.rep";
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				string controleNFe = string.Empty;
				string controleBoleto = string.Empty;
				string notasSelecionadas = string.Empty;
				string notasNaoImpressas = string.Empty;
				string impressa = string.Empty;
				for (int i = 1; i < this._gridResumo.Rows.Count; i++)
				{
					controleNFe = this._gridResumo.GetCellCheck(i, 6).ToString();
					impressa = this._gridResumo.GetData(i, 7).ToString();
					controleBoleto = this._gridResumo.GetCellCheck(i, 9).ToString();
					if (controleNFe == "Checked")
					{
						if (notasSelecionadas != string.Empty)
						{
							notasSelecionadas += ",";
						}
						notasSelecionadas += this._gridResumo.GetData(i, 0).ToString();
						// Rows whose column 7 flag is "N" are collected for the database update.
						// The grid flag is set to 'S' right away, before the update below runs,
						// and is not reverted if that update fails.
						if (impressa == "N")
						{
							if (notasNaoImpressas != string.Empty)
							{
								notasNaoImpressas += ",";
							}
							notasNaoImpressas += this._gridResumo.GetData(i, 0).ToString();
							this._gridResumo.SetData(i, 7, 'S');
						}
						if (controleBoleto == "Checked")
						{
							string notaBoleto = this._gridResumo.GetData(i, 0).ToString();
							try
							{
								// Opens the boleto PDF with its default handler. If the file is
								// missing, the exception is turned into a message and the loop
								// continues with the next row.
								Process.Start(Convert.ToChar(34) + this._pastaNFE + notaBoleto + "_" + this._numeroSerie + "_BoletoNF .pdf" + Convert.ToChar(34));
							}
							catch (Exception)
							{
								MessageBox.Show("Você deve gerar o PDF do boleto antes de selecionar o boleto para impressão.", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							}
						}
					}
				}
				if (notasSelecionadas == "")
				{
					MessageBox.Show("Selecione pelo menos uma nota para a Impressão.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else
				{
					string filename = "rwrun60.exe";
					string paramRel = " module='" + this.Classe.PathBelvebex() + nomeRelatorio + "' USERID='" + this._StringConexao + "'  p_empresa=" + this._empresa + " p_filial=" + this._filial + " p_login=" + this._usuarioAmbiente + " p_nota_fiscal='" + notasSelecionadas + "' P_ORIGEM=3000 p_serie='" + this._numeroSerie + "'";
					paramRel += " PARAMFORM='NO' ";
					if (notasNaoImpressas != "")
					{
						this.Classe.Sessao = this._sessaoAmbiente;
						OracleConnection con = this.Classe.ConexaoBanco();
						bool atualizou;
						string sqlImpressa;
						using (OracleCommand comando = new OracleCommand())
						{
							comando.Connection = con;
							string listaNotas = string.Empty;
							// Builds one named bind parameter per note, so the IN list is
							// parameterized. For example, "12,15" yields "in( :nota0, :nota1)"
							// with nota0=12 and nota1=15.
							string[] notas = notasNaoImpressas.Split(',');
							for (int j = 0; j < notas.Length; j++)
							{
								if (listaNotas != string.Empty)
								{
									listaNotas += ", ";
								}
								listaNotas += ":nota" + j;
								comando.Parameters.AddWithValue("nota" + j, notas[j]);
							}
							sqlImpressa = "update coml_nota  set impressa = 'S',  modelo = :modelo, login = :login where empresa = :empresa and filial = :filial and nota_fiscal in( " + listaNotas + ")  and serie = :serie";
							comando.CommandText = sqlImpressa;
							comando.Parameters.AddWithValue("modelo", this._modeloNFE);
							// Convert.ToInt32 throws for a non-numeric login; that exception
							// reaches the outer catch, and the report is then not started.
							comando.Parameters.AddWithValue("login", Convert.ToInt32(this._usuarioAmbiente));
							comando.Parameters.AddWithValue("empresa", this._empresa);
							comando.Parameters.AddWithValue("filial", this._filial);
							comando.Parameters.AddWithValue("serie", this._numeroSerie);
							// A failed update only clears atualizou and shows the SQL text; the
							// report below still runs.
							try
							{
								if (con.State != ConnectionState.Open)
								{
									con.Open();
								}
								comando.ExecuteNonQuery();
								atualizou = true;
							}
							catch (Exception)
							{
								atualizou = false;
							}
						}
						if (!atualizou)
						{
							MessageBox.Show("Erro na atualização da nota como impressa = sim.\n\n" + sqlImpressa, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						}
						// _loteBoleto receives a timestamp string read from the database; the
						// connection is closed afterwards.
						FormBoleto._loteBoleto = this.Classe.DBRetornaValor("select to_char(sysdate,'DDMMYYHH24MISSSSS') FROM DUAL");
						con.Close();
					}
					Process.Start(filename, paramRel);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Disables the four batch actions before intervaloNotas runs.
		/// </summary>
		private void btNovoLote_Click(object sender, EventArgs e)
		{
			this.btImprimir.Enabled = false;
			this.btXMLDanfe.Enabled = false;
			this.btGerarPDFlote.Enabled = false;
			this.btEnviarEmail.Enabled = false;
			this.intervaloNotas();
		}
	}
}
