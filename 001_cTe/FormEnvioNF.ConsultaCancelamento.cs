/*
 * Checks pending CT-e receipts with the web service, cancels authorized CT-e documents, and
 * exports a stored cancellation XML to disk, all against coml_cteos rows keyed by empresa, filial,
 * Conhecimento and serie. BuscaLotecte reads rows that have a recibo but are not yet authorized
 * and calls CTeUtil.BuscaCTe for each one. On success it marks the row authorized, stores the
 * returned XML in a CLOB and stores a JPEG barcode of chave_cte in a BLOB. The cancellation
 * handler calls CTeUtil.CancelaCTEvento, then sets situacao to 1 and stores the cancellation XML;
 * the export handler later looks for exactly those situacao 1 rows. Both flows rebuild _formErroNF
 * first and use it to show per-document rejections.
 */
using System;
using System.Text;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.OracleClient;
using System.IO;
using C1.Win.C1FlexGrid;
using C1.Win.C1Input;
using CTe_Util;
using ClasseBelvebex;

namespace QuavoVex
{
	public partial class FormEnvioNF : System.Windows.Forms.Form
	{
		/// <summary>
		/// Each selected row is handled inside the reader loop. A rejection or a storage failure
		/// shows the error form and the loop goes on to the next row. An exception that escapes the
		/// loop body reaches the outer catch instead, and the remaining rows wait for the next run.
		/// </summary>
		private void BuscaLotecte()
		{
			montaGradeResumo();

			// A new error form replaces any earlier one, so the dadosGradeResumo calls during this
			// run go to a fresh instance.
			_formErroNF = new FormErroNF(this);
			_formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

			// These hold the outputs of CTeUtil.BuscaCTe for the current row and are overwritten
			// on every pass. recibo_Rec and xml_assinado are passed by ref, so whatever the call
			// leaves in recibo_Rec is the value the success UPDATE matches on.
			int retornoLote        = 0;
			string recibo_Rec      = "";
			string texto_erro     = "";
			string xml_retorno    = "";

			string numero_protocolo  = "";
			string data_protocolo  = "";
			string recibo  = "";
			string xml_assinado   = "";
			string texto_erro_forn = "";
			string texto_rejeicao  = "";

			string num_Conhec;

			string serie       = "";

			#region retornos
			// When the success branch sets cte_autorizada to 'S', the row leaves this selection.
			// Running the lookup again only revisits documents that are still pending or were
			// rejected.
			string cSQL = " select recibo, Conhecimento, xml_assinado, serie, chave_cte "
			              + " from coml_cteos " // obter CTes em processamento gerados anteriormente onde a autorização não foi finalizada
			              + " WHERE empresa = " + _empresa 
			              + " AND filial =  " + _filial 
			              + " AND (cte_autorizada = 'N' or cte_autorizada is null) "
			              + " and situacao = 0 "
			              + " and recibo is not null";

			#region CTeconectdb
			OracleConnection   conexaoOra   = Classe.ConexaoBanco();
			OracleCommand      cmd          = Classe.ConexaoComando(cSQL);

			cmd.Connection     = conexaoOra;

			cmd.CommandType    = CommandType.Text;
			#endregion

			#region try
			try
			{
				conexaoOra.Open();
				// The reader from Classe.DBReader is replaced at once by the one ExecuteReader
				// returns. The reader stays positioned on the current row while the updates for
				// that row run on connections obtained inside the loop. This matters because
				// chave_cte is read from it later.
				OracleDataReader reader = Classe.DBReader();
				reader = cmd.ExecuteReader();
                while (reader.Read()) //retorno
				{
					recibo      = reader["recibo"].ToString();
					#region fill
					// recibo is copied into recibo_Rec because BuscaCTe receives recibo_Rec by
					// ref.
					recibo_Rec         = recibo;
					xml_assinado       = reader["xml_assinado"].ToString();
					num_Conhec         = reader["Conhecimento"].ToString();
					serie              = reader["serie"].ToString();


					// The integer result picks the branch below. On success, numero_protocolo,
					// data_protocolo and xml_retorno carry what gets stored. On any other result,
					// texto_rejeicao and texto_erro_forn are what the error form shows.
					retornoLote = CTeUtil.BuscaCTe(_siglaWS, _tipoAmbiente, _siglaUF, ref xml_assinado, ref recibo_Rec,
						out xml_retorno, out numero_protocolo, out data_protocolo,
						_nomeCertificadoEmpresa, "3.00", out texto_erro, out texto_erro_forn,
						out texto_rejeicao, _proxy, _usuario, _senha, _licenca_bibl_cte);
					#endregion
					string protocolo;
					// Joins number and date with one space; for example, numero "4321" and data
					// "D" give "4321 D".
					protocolo     = numero_protocolo + " " + data_protocolo;


					//processado com sucesso
					if (retornoLote == 100)
					{
						#region oracon
						// The success branch, reached only for result 100, marks the row
						// authorized on its own connection while the outer reader keeps its place.
						OracleConnection   conexaoOra2      = Classe.ConexaoBanco();
						conexaoOra2.Open();
						// From here on, cmd refers to this update command and no longer to the
						// SELECT that produced the reader. The Dispose calls after the loop act on
						// whichever command was assigned last.
						cmd                                 = conexaoOra2.CreateCommand();

						try
						{
							// Text values go through EscapaTextoSql, which doubles single quotes.
							// Conhecimento is written without quotes, as a number. The WHERE
							// clause includes recibo, so the update only hits the row whose
							// receipt was just checked.
							cmd.CommandText = "UPDATE coml_cteos "
								              + " SET protocolo = '" + EscapaTextoSql(protocolo) + "', "
								              + " numero_protocolo = '" + EscapaTextoSql(numero_protocolo) + "', "
								              + " data_protocolo = '" + EscapaTextoSql(data_protocolo) + "', "
								              + " cte_autorizada = 'S' "
								              + " WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND recibo = '" + EscapaTextoSql(recibo_Rec) + "' "
								              + " and Conhecimento = " + num_Conhec + " and serie = '" + EscapaTextoSql(serie) + "'";

							cmd.ExecuteNonQuery();
							cmd.Parameters.Clear();
						}
						catch (Exception)
						{
							// A failure here only shows a message. The XML and barcode steps below
							// still run, and the success message for this document still appears.
							MessageBox.Show("Erro ao gravar retorno Conhecimento!");
						}
						finally
						{
							cmd.Dispose();
							conexaoOra2.Close();
							conexaoOra2.Dispose();
						}
						#endregion

						#region processpos
						try
						{
							Classe.Sessao              = _sessaoAmbiente;

							OracleConnection conexaoOra3     = Classe.ConexaoBanco();
							OracleCommand   cmd2             = new OracleCommand();
					
							OracleLob       lobLocatorWrite  = null;

							#region XMLProc
							try
							{
								conexaoOra3.Open();
								cmd2                   = conexaoOra3.CreateCommand();
								OracleTransaction tx   = conexaoOra3.BeginTransaction();
								cmd2.Transaction       = tx;
								// The block creates a temporary CLOB and returns its locator
								// through the output parameter. The block, the write and the
								// UPDATE all share transaction tx, so the stored XML is committed
								// with the row change.
								cmd2.CommandText       = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";

								cmd2.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
								cmd2.ExecuteNonQuery();

								// The CLOB is written as UTF-16 bytes, two per character; a
								// 500-character response becomes 1000 bytes.
								byte[] buffer           = System.Text.Encoding.Unicode.GetBytes(xml_retorno);
								// The locator has to be taken from Parameters[0] before
								// Parameters.Clear removes the output parameter.
								lobLocatorWrite            = (OracleLob)cmd2.Parameters[0].Value;

								lobLocatorWrite.BeginBatch(OracleLobOpenMode.ReadWrite);

								lobLocatorWrite.Write(buffer, 0, buffer.Length);
								lobLocatorWrite.EndBatch();
								cmd2.Parameters.Clear();
								cmd2.CommandType       = CommandType.Text;
								// Binds the filled locator as :clb and stores it in xml_proccte.
								// This row is matched by Conhecimento and serie without recibo.
								cmd2.CommandText       = "UPDATE coml_cteos "
									                     + " SET xml_proccte = :clb "
									                     + " WHERE empresa = " + _empresa + " AND filial =  " + _filial
									                     + " AND Conhecimento = " + num_Conhec + " And serie = '" + EscapaTextoSql(serie) + "'";
									


								cmd2.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = lobLocatorWrite;

								try
								{
									cmd2.ExecuteNonQuery();
									tx.Commit();
								}
								catch (OracleException err)
								{
									// The OracleException is wrapped in a plain Exception. The
									// catch (OracleException) further out does not take it, so
									// control goes to catch (Exception e): the barcode step is
									// skipped and that handler's texts appear in the error form.
									throw new Exception("Erro na atualização do procxml no cte ", err);
								}
								finally
								{
									cmd2.Dispose();
									tx.Dispose();
									// The connection is closed here and reopened just below for
									// the barcode step, under a second transaction.
									conexaoOra3.Close();
								}
								#endregion

								// The outer reader is still on the current row, so this is the key
								// of the document that was just authorized.
								string chave           = reader["chave_cte"].ToString();
								#region rowid
								// Declared outside the try so the commit and dispose further down
								// can reach it.
								OracleTransaction txrow = null;
								try
								{
									conexaoOra3.Open();
									cmd2                   = conexaoOra3.CreateCommand();
									txrow                  = conexaoOra3.BeginTransaction();
									cmd2.Transaction       = txrow;
									// Creates a temporary BLOB and returns its locator through
									// tempblob. Only the BLOB part of the block is used.
									cmd2.CommandText       = "declare xx clob; yy blob; begin "
										                     + "  dbms_lob.createtemporary(yy, false, 0); "
										                     + ":tempblob := yy; "
										                     + "end;";

									cmd2.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
									cmd2.ExecuteNonQuery();
								}
								catch (OracleException oraerr)
								{
									// The wrapped exception goes to the outer catch (Exception e),
									// so no barcode is stored for this row.
									throw new Exception("Erro na atualização da chave no cte ", oraerr);
								}

								#region blob
								OracleLob       lobLocatorCodigoBarras  = null;


								try
								{
									// The key is drawn by codBarraLote as a JPEG, shown in
									// ImgBarra, and saved to memory. Those bytes fill the
									// temporary BLOB, which is still available as Parameters[0]
									// because the clear comes afterwards.
									MemoryStream strmMemoria  = new MemoryStream();
									codBarraLote.Text         = chave;
									ImgBarra.Image            = codBarraLote.GetImage(System.Drawing.Imaging.ImageFormat.Jpeg);
									ImgBarra.Image.Save(strmMemoria, System.Drawing.Imaging.ImageFormat.Jpeg);
									byte[] arrayCodigoBarras = strmMemoria.ToArray();
									lobLocatorCodigoBarras = (OracleLob)cmd2.Parameters[0].Value;
									lobLocatorCodigoBarras.BeginBatch(OracleLobOpenMode.ReadWrite);

									lobLocatorCodigoBarras.Write(arrayCodigoBarras, 0, arrayCodigoBarras.Length);
									lobLocatorCodigoBarras.EndBatch();
								}
								catch (OracleException oraerr)
								{
									throw new Exception("Erro na atualização da chave no cte ", oraerr);
								}
								#endregion

								// cmd2 keeps txrow as its transaction, so the BLOB write and this
								// UPDATE commit together.
								cmd2.Parameters.Clear();
								cmd2.CommandType = CommandType.Text;
								cmd2.CommandText = "UPDATE coml_cteos "
									               + " SET codigo_barras_cte = :blb "
									               + " WHERE empresa = " + _empresa + " AND filial =  " + _filial
									               + " AND Conhecimento = " + num_Conhec + " And serie = '" + EscapaTextoSql(serie) + "'";

								cmd2.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = lobLocatorCodigoBarras;

								try
								{
									cmd2.ExecuteNonQuery();
									txrow.Commit();
								}
								catch (OracleException err)
								{
									throw new Exception("Erro na atualização da chave cte ", err);
								}
								finally
								{
									cmd2.Dispose();
									txrow.Dispose();
									conexaoOra3.Close();
								}

								#endregion
							}
							catch (OracleException oraerr)
							{
								// This catch receives OracleExceptions that were not wrapped, such
								// as those from Open, BeginTransaction or the CLOB block. The
								// rejection texts returned by BuscaCTe are shown for the document.
								MessageBox.Show(oraerr.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
								_formErroNF.dadosGradeResumo(Convert.ToInt32(num_Conhec), serie, texto_rejeicao, texto_erro_forn, string.Empty);
								_formErroNF.ShowDialog();
							}
							finally
							{
								// Closing a connection that is already closed does nothing in
								// ADO.NET. This close covers paths where an exception left the
								// connection open.
								conexaoOra3.Close();
							}
						}
						catch (Exception e)
						{
							MessageBox.Show(e.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							_formErroNF.dadosGradeResumo(Convert.ToInt32(num_Conhec), serie, "Carta Correção NFe: Não foi possível efetuar a atualização do Conhecimento na base de dados.", e.Message, string.Empty);
							_formErroNF.ShowDialog();
						}
						#endregion

						// None of the catches above leave this branch, so this message appears
						// even when one of the storage steps failed.
						MessageBox.Show("cte: " + num_Conhec + " validado com sucesso!", "Consulta lotes cte", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else
					{
						// No row is updated on this path. The document keeps its pending state and
						// is selected again on the next lookup.
						MessageBox.Show("Erro ao validar Conhecimento.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						_formErroNF.dadosGradeResumo(Convert.ToInt32(num_Conhec), serie, texto_rejeicao, texto_erro_forn, string.Empty);
						_formErroNF.ShowDialog();
					}
				}
			} //try
			#endregion

			#region catch
			catch (Exception ex)
			{
				// Reached when ExecuteReader, BuscaCTe or the reader throws. The loop stops, and
				// rows not yet read are not checked in this run.
				MessageBox.Show("Erro: " + ex);
				cmd.Dispose();
				conexaoOra.Dispose();
				conexaoOra.Close();
			}
			#endregion

			// Runs both after the loop ends normally and after the catch above.
			cmd.Dispose();
			conexaoOra.Dispose();
			conexaoOra.Close();



			#endregion
		}



		#region Tratamento_Campos
		private void txtNFfinal_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Setting Handled discards the keystroke, so only digits and Backspace reach the box
			// when typing.
			if (!char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back)
			{
				e.Handled = true;
			}
		}

		#endregion

		#region Botoes
		private void btConsultaLote_Click(object sender, System.EventArgs e)
		{
			// Runs the same pending-receipt lookup as c1Button1_Click_1.
			BuscaLotecte();
		}

		/// <summary>
		/// Writes the cancellation XML stored for one cancelled CT-e to a file. It only finds rows
		/// that the cancellation handler has marked with situacao 1.
		/// </summary>
		private void btGerarXMLCancelamento_Click(object sender, System.EventArgs e)
		{
			FormGerarXMLcancelamento Formulario = new FormGerarXMLcancelamento(this);
			Formulario.ShowDialog();

			int    nnota       = 0;
			string serie       = String.Empty;

			try
			{
				// A return inside the try still runs the finally, so the dialog is disposed when
				// the user backs out.
				if (!Formulario.flagRetornoCanc) return;

				nnota       = Formulario.NotaFiscal;
				serie       = Formulario.Serie;
			}
			catch (Exception erro)
			{
				// After this message, execution continues with nnota 0 and an empty serie, and the
				// query below runs with those values.
				MessageBox.Show("Não foi possível Gerar o Arquivo XML de Cancelamento.\n\n" + erro.Message, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				Formulario.Dispose();
			}

			Classe.Sessao      = _sessaoAmbiente;

			OracleConnection   conexaoOra  = Classe.ConexaoBanco();
			OracleCommand      cmd         = new OracleCommand();
			cmd.Connection    = conexaoOra;

			try
			{
				cmd.CommandType   = CommandType.Text;
				// Requires cte_autorizada 'S' and situacao 1, the state the cancellation handler
				// leaves behind after a successful event.
				cmd.CommandText =
				"SELECT xml_canccte FROM coml_cteos "
				+ "WHERE empresa = :p_empresa AND filial = :p_filial AND cte_autorizada = 'S' AND situacao = 1 "
				+ "AND conhecimento = :p_nota_fiscal AND serie = :p_serie";

				cmd.Parameters.AddWithValue(":p_empresa",        _empresa);
				cmd.Parameters.AddWithValue(":p_filial",         _filial);
				cmd.Parameters.AddWithValue(":p_nota_fiscal",    nnota);
				cmd.Parameters.AddWithValue(":p_serie",          serie);

				conexaoOra.Open();

				OracleDataReader  dtrNotaFiscalCancelada  = cmd.ExecuteReader();


				if (dtrNotaFiscalCancelada.Read())
				{
					// _pastaNFE is joined without adding a separator, so it must end with one. For
					// example, "base\" gives "base\XML de Cancelamento".
					string  DirNFe  = _pastaNFE + "XML de Cancelamento";

					if (!Directory.Exists(DirNFe))
					{
						Directory.CreateDirectory(DirNFe);
					}

					// For nnota 1234 and serie "1", the file is Canc_1234_1.xml. FileMode.Create
					// overwrites any earlier export of the same document.
					string arquivoASCII        = String.Concat(DirNFe, "\\Canc_",nnota,"_",serie,".xml");
					FileStream     strmArquivo = new FileStream(arquivoASCII,FileMode.Create);
					StreamWriter   stwArquivo  = new StreamWriter(strmArquivo,Encoding.UTF8);

					// Column 0 is xml_canccte. StreamWriter with Encoding.UTF8 writes a byte order
					// mark before the text.
					stwArquivo.Write(dtrNotaFiscalCancelada[0].ToString());
					stwArquivo.Flush();
					stwArquivo.Close();

					strmArquivo.Close();

					// The message shows the folder, not the full file name.
					MessageBox.Show("Arquivo XML de Cancelamento gerado com Sucesso em:\n\n" + DirNFe + ".","cte Belvebex",MessageBoxButtons.OK,MessageBoxIcon.Information);
				}
				else
				{
					MessageBox.Show("A Nota Fiscal informada não se encontra na relação de Notas Fiscais Canceladas.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch (Exception erro)
			{
				MessageBox.Show("Não foi possível Gerar o Arquivo XML de Cancelamento.\n\n" + erro.Message,"cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				cmd.Dispose();
				conexaoOra.Close();
				conexaoOra.Dispose();
			}
		}

		private void btFecharResumoEmail_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The grid is disposed rather than only hidden, and painelMenuNFeLote is enabled
				// so the menu accepts input again.
				panelResumoEmail.Visible           = false;
				gridEmail.Dispose();
				painelMenuNFeLote.Enabled          = true;		
			}
			catch(Exception erro)
			{
				MessageBox.Show("Não foi possível fechar a Grade de Resumo de E-mails.\n\n" + erro.Message,"cte Belvebex",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Saves gridEmail as an Excel file with the C1 FlexGrid SaveExcel call. The length check
		/// stops an empty file name from reaching SaveExcel.
		/// </summary>
		private void btSalvarResumoEmail_Click(object sender, System.EventArgs e)
		{
			try
			{
				DialogoBox.FileName      = "ResumoEmail.xls";
				DialogoBox.Filter        = "Arquivos de Excel |*.xls";

				if(DialogoBox.ShowDialog() == DialogResult.OK && DialogoBox.FileName.Length > 0)
				{
					gridEmail.SaveExcel(DialogoBox.FileName);
					MessageBox.Show("Conteúdo da Grade de Resumo Salvo com Sucesso!","cte Belvebex",MessageBoxButtons.OK,MessageBoxIcon.Information);
				}
			}
			catch(Exception erro)
			{
				MessageBox.Show("Não foi possível salvar o conteúdo da Grade de Resumo de E-mails.\n\n" + erro.Message,"cte Belvebex",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void btCertificadoDigital_Click(object sender, System.EventArgs e)
		{
			// The name chosen here is kept in _nomeCertificadoEmpresa, which the status lookup and
			// the cancellation calls pass to CTeUtil.
			_nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa,emi_CNPJ);

			string certificado = "";
			string subject     = string.Empty;
			string titular     = string.Empty;
			string cnpj        = string.Empty;
			string numSerial   = string.Empty;
			string emissor     = string.Empty;
			string from        = string.Empty;
			string until       = string.Empty;

			string cSQL = "select nfe_certificado from sist_empresa "
			              + " where empresa = " + _empresa
			              + " and filial = " + _filial;
			certificado       = Classe.DBRetornaValor(cSQL);

			// certificado is passed by ref, so the name shown in the message is whatever
			// PegaDadosCertificado leaves in it.
			CTeUtil.PegaDadosCertificado(ref certificado, out subject, out titular, out cnpj, out numSerial, out emissor, out from, out until);
			// An empty titular is taken to mean that no usable certificate was found.
			if (titular.Length != 0)
			{
				MessageBox.Show("Certificado: "  + certificado
				                + '\n' + "Titular: "       + titular 
				                + '\n' + "CPF/CNPJ: "      + cnpj 
				                + '\n' + "série: "         + numSerial 
				                + '\n' + "Emissor: "       + emissor
				                + '\n' + "Validade: "      + from
				                + " à "  + until);
			}
			else
			{
				MessageBox.Show("Sem certificado informado para esta empresa/filial em seu computador. Verifique se você possui certificado instalado e tente efetuar o envio de uma NFe para pegar um certificado previamente instalado.");
			}

		}
		#endregion

		#region Funções
		/// <summary>
		/// Only path is created if missing. nomeArquivo is opened on its own, so it must lie inside
		/// path for that creation to help. Each call appends the record plus "\n". On failure the
		/// method shows the error and returns false.
		/// </summary>
		private bool GravaArquivo(string path, string nomeArquivo, string registro)
		{
			bool retorno = true;
			try
			{
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}

				FileStream strmArquivo  = new FileStream(nomeArquivo,FileMode.Append);
				StreamWriter  stwArquivo   = new StreamWriter(strmArquivo);
				stwArquivo.Write(registro + "\n");
				stwArquivo.Flush();
				stwArquivo.Close();
				strmArquivo.Close();
			}
			catch(Exception e)
			{
				retorno = false;
				MessageBox.Show("Erro ao gravar no arquivo: " + nomeArquivo + " Mensagem do erro: " + e);
			}
			return retorno;
		}

		/// <summary>
		/// Doubles single quotes so a value can sit inside a quoted SQL literal; for example,
		/// d'agua becomes d''agua. A null input stays null, and when concatenated into the SQL it
		/// leaves the quotes empty.
		/// </summary>
		private static string EscapaTextoSql(string valor)
		{
			return valor == null ? null : valor.Replace("'", "''");
		}
		#endregion

		private void c1Button1_Click_1(object sender, EventArgs e)
		{
			// Same lookup as btConsultaLote_Click.
			BuscaLotecte();
		}

		/// <summary>
		/// Cancels a CT-e after confirmation in FormCancelarNF. The error form is rebuilt only
		/// after the user confirms.
		/// </summary>
		private void btCancelarNFe_Click_1(object sender, EventArgs e)
		{
			FormCancelarNF formCancelar = new FormCancelarNF(this);
			formCancelar.Text = "Cancelar cte";
			formCancelar.ShowDialog();

			if (!formCancelar.flagRetornoCanc)
			{
				formCancelar.Dispose();
				return;
			}
			_formErroNF = new FormErroNF(this);
			_formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
			_formErroNF.montaGradeResumo();

			DateTime dataatual = DateTime.Now;
			// data_cancelamento is written as text set to fifteen minutes before now; a call at
			// 10:20:00 stores 10:05:00 with the current date.
			DateTime dataautoriza = dataatual.AddMinutes(-15);
			string datafinal = dataautoriza.ToString("yyyy-MM-dd HH:mm:ss");

			#region variaveis
			int    Conhecimento       = formCancelar.notaFiscal;
			string serie       = formCancelar.Serie;
			string justificativa = formCancelar.justificativa;
			string xml_cancelamento  = "";
			string chave      = "";
			string xmlcan  = "";
			string protcan = "";
			string num_protocolo = "";
			int retornocan = 0;
			string erro       = "";
			string protocolo_canc = "";

			// Only the empty string is checked. In that case the dialog is disposed and nothing is
			// sent.
			if(justificativa.Length == 0)
			{
				MessageBox.Show("É necessário informar uma justificativa para o cancelamento do Conhecimento");
				formCancelar.Dispose();
				return;
			}
			#endregion

			formCancelar.Dispose();
			Classe.Sessao          = _sessaoAmbiente;
			OracleConnection conexaoOra   = Classe.ConexaoBanco();
			OracleCommand cmdVerifica  = new OracleCommand();
			cmdVerifica.Connection = conexaoOra;
			cmdVerifica.CommandType = CommandType.Text;
			// The query matches only rows still in situacao 0 that already have a protocolo. A
			// document that is already cancelled or never authorized therefore yields no rows.
			cmdVerifica.CommandText = "select chave_cte chavecte, numero_protocolo "
				+ " from coml_cteos n "
				+ " where n.empresa  = :p_empresa "
				+ " and n.filial   = :p_filial "
				+ " and n.serie    = :p_serie "
				+ " and n.Conhecimento = :p_Conhecimento "
				+ " and n.situacao = 0  " // Notas não Encerradas
				+ " and n.protocolo is not null "; // Notas já Autorizadas

            cmdVerifica.Parameters.Add("p_empresa", OracleType.Number, 3).Value        = _empresa;
            cmdVerifica.Parameters.Add("p_filial", OracleType.Number, 3).Value         = _filial;
            cmdVerifica.Parameters.Add("p_Conhecimento", OracleType.Number, 10).Value       = Conhecimento;
            cmdVerifica.Parameters.Add("p_serie", OracleType.VarChar, 2).Value         = serie;
            
            #region oracon
            // Becomes 1 once a cancellation succeeds. If it stays 0, no row matched, and the
            // message at the end says so.
            int cancelou = 0;
            #region try
			try
			{
				conexaoOra.Open();
				OracleDataReader maReader = Classe.DBReader();
				maReader = cmdVerifica.ExecuteReader();
				while (maReader.Read())
				{
					xml_cancelamento         = "";
					
					string data_protocolo_canc     = "";
					chave             = maReader["chavecte"].ToString();
					num_protocolo     = maReader["numero_protocolo"].ToString();
					
					// The returned string is the XML stored in xml_canccte. retornocan is the
					// result code tested below. erro, xmlcan and protcan are combined for the log
					// and the error form.
					xml_cancelamento         = CTeUtil.CancelaCTEvento(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, "3.00", out xmlcan, out protcan,
						out retornocan, out erro, chave, num_protocolo,         justificativa,"", out protocolo_canc, out data_protocolo_canc, _proxy, _usuario, _senha, _licenca_bibl_cte);

					// For example, xmlcan "A", protcan "B" and erro "C" give "A B C".
					string Erros = xmlcan + ' ' + protcan + " " + erro;

					// 135 is the only code this method treats as a successful cancellation.
					if (retornocan == 135)
					{
						OracleConnection conexaoOra2     = Classe.ConexaoBanco();
						// Setting situacao to 1 removes the row from the verification query above
						// and makes it eligible for the export handler's query.
						string    cSQLUpdate             = "UPDATE coml_cteos "
                                                                                 + " SET data_cancelamento = '" + datafinal + "', "
                                                                                 + " data_protocolo_canc = '" + EscapaTextoSql(data_protocolo_canc) + "',"
                                                                                 + " situacao = 1, "
                                                                                 + " protocolo_cancelamento = '" + EscapaTextoSql(protocolo_canc) + "', "
                                                                                 + " justificativa_cancelamento = '" + EscapaTextoSql(justificativa) + "' "
                                                                                 + " WHERE empresa = " + _empresa + " AND filial = " + _filial + " AND Conhecimento = " + Conhecimento + " AND serie = '" + EscapaTextoSql(serie) + "'";

						bool sucesso               = Classe.ExecutaDML(conexaoOra2, cSQLUpdate);

						if (!sucesso)
						{
							MessageBox.Show("Não foi possível realizar a gravação do cancelamento do Conhecimento " + Conhecimento + ": " + cSQLUpdate, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
							// Returning here skips storing the cancellation XML. The finally below
							// still closes the verification connection.
							return;
						}

						#region processpos
						try
						{
							Classe.Sessao              = _sessaoAmbiente;

							OracleConnection conexaoOra3     = Classe.ConexaoBanco();
							OracleCommand   cmd2              = new OracleCommand();
					
							OracleLob       lobLocatorWrite  = null;

							#region XMLProc
							try
							{
								conexaoOra3.Open();
								cmd2                   = conexaoOra3.CreateCommand();
								OracleTransaction tx   = conexaoOra3.BeginTransaction();
								cmd2.Transaction       = tx;
								// Same temporary-CLOB pattern as in BuscaLotecte: the locator is
								// filled and the UPDATE runs under transaction tx, so both commit
								// together.
								cmd2.CommandText       = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";

								cmd2.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
								cmd2.ExecuteNonQuery();

								// UTF-16, two bytes per character, as the CLOB write expects.
								byte[] buffer           = System.Text.Encoding.Unicode.GetBytes(xml_cancelamento);
								lobLocatorWrite            = (OracleLob)cmd2.Parameters[0].Value;

								lobLocatorWrite.BeginBatch(OracleLobOpenMode.ReadWrite);

								lobLocatorWrite.Write(buffer, 0, buffer.Length);
								lobLocatorWrite.EndBatch();
								cmd2.Parameters.Clear();
								cmd2.CommandType       = CommandType.Text;
								cmd2.CommandText       = "UPDATE coml_cteos "
									                     + " SET xml_canccte = :clb "
									                     + " WHERE empresa = " + _empresa + " AND filial =  " + _filial
									                     + " AND Conhecimento = " + Conhecimento + " And serie = '" + EscapaTextoSql(serie) + "'";

								cmd2.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = lobLocatorWrite;

								try
								{
									cmd2.ExecuteNonQuery();
									tx.Commit();
								}
								catch (OracleException err)
								{
									// The wrapped exception goes to catch (Exception excecao),
									// which shows its own text in the error form.
									throw new Exception("Erro na atualização do xml no cte ", err);
								}
								finally
								{
									cmd2.Dispose();
									tx.Dispose();
									conexaoOra3.Close();
								}
							}
							catch (OracleException oraerr)
							{
								MessageBox.Show(oraerr.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
								_formErroNF.dadosGradeResumo(Conhecimento, serie, erro, Erros, string.Empty);
								_formErroNF.ShowDialog();
							}
							finally
							{
								conexaoOra3.Close();
							}
							#endregion
						}
						catch (Exception excecao)
						{
							MessageBox.Show(excecao.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							_formErroNF.dadosGradeResumo(Conhecimento, serie, "Não foi possível efetuar a atualização do Conhecimento na base de dados.", excecao.Message, string.Empty);
							_formErroNF.ShowDialog();
						}
						#endregion

						MessageBox.Show("Concluido o cancelamento do Conhecimento " + Conhecimento, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
						// Set even if storing the XML failed, because the catches above do not
						// leave the loop.
						cancelou = 1;

					}
					else
					{

						FileStream oFileStream;
						// FileMode.Append creates the file but not its folder. If the folder is
						// missing, the exception goes to the outer catch and the error form for
						// this document is not shown.
						const string file = @"C:\Belvebex\erroCTe.txt";
						oFileStream = new FileStream(file, FileMode.Append);
						StreamWriter oStreamWriter = new StreamWriter(oFileStream);

						oStreamWriter.WriteLine(Erros);
						oStreamWriter.Flush();
						oStreamWriter.Close();
						oFileStream.Close();

						MessageBox.Show("Não foi possível cancelar o Lote de Conhecimentos.\nVerifique as observações listadas e tente novamente.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						_formErroNF.dadosGradeResumo(Conhecimento, serie, erro, Erros, string.Empty);
						_formErroNF.ShowDialog();
						// Leaves on the first rejection, so any further matching rows are not
						// attempted and the final check is skipped.
						return;
					}
				}

				// Reached only when every matched row was cancelled or no row matched at all.
				if(cancelou == 0)
				{
					MessageBox.Show("Conhecimento já encerrado ou cancelado no sistema: " + Conhecimento, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				// The finally below repeats these same three calls after this catch runs.
				cmdVerifica.Dispose();
				conexaoOra.Close();
				conexaoOra.Dispose();
				MessageBox.Show("Não foi possível obter os Conhecimentos.\n\n" + ex.Message,"cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				cmdVerifica.Dispose();
				conexaoOra.Close();
				conexaoOra.Dispose();
			}
			#endregion
			#endregion
		}
	}
}
