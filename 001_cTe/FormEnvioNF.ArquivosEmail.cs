/*
 * Supports the screen that sends transport documents (CT-e) to the tax authority and mails them to
 * customers. intervaloNotas asks an Oracle stored procedure for the next pending range and batch
 * and fills the form with it. nomeCertificado checks the chosen signing certificate against the
 * company's tax ID and saves its name. geraXml, criaPastaArquivosZip, criarArquivoZip, enviarEmail
 * and salvaDataEnvioEmail handle one document: they write its stored XML to _pastaNFE, zip it with
 * its PDFs, send the e-mail and record the send date. Failures are shown in message boxes or
 * returned as false with the text left in resumoEmail.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Data.OracleClient;
using System.Net.Sockets;

using System.Net.Mail;

using C1.Win.C1FlexGrid;
using C1.Win.C1Input;

using NFe_Util_2G;
using ICSharpCode.SharpZipLib.Zip;

namespace QuavoVex
{
	public partial class FormEnvioNF : System.Windows.Forms.Form
	{
		/// <summary>
		/// Resets the batch inputs, then loads the pending document range for the current company,
		/// branch and series from pkgnfe.nfe_intervalo_cteos. Only the first row of the returned
		/// cursor is read.
		/// </summary>
		private void intervaloNotas()
		{
			cbTpEmissao.SelectedIndex = 0;

			txtNFfinal.Focus();

			_idLote = 0;

			txtNFinicial.Text = String.Empty;
			txtNFfinal.Text = String.Empty;

			_numeroSerie = "0";

			if (_numeroSerie == "-1")
			{
				MessageBox.Show("Não foi possível encontrar a série padrão. Informe a mesma no parametro 160 do programa 2.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			else
				txtSerieLote.Text = _numeroSerie;

			try
			{
				// The previous summary grid is thrown away here. Any exception, such as a null
				// grid on the first call, is swallowed on purpose.
				_gridResumo.Dispose();
			}
			catch { }

			Classe.Sessao = _sessaoAmbiente;
			OracleConnection con = Classe.ConexaoBanco();
			OracleCommand comando = Classe.ConexaoComando("pkgnfe.nfe_intervalo_cteos");
			comando.Connection = con;

			comando.CommandType = CommandType.StoredProcedure;

			// The sizes 3, 3 and 2 set the declared width of each stored procedure parameter.
			comando.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			comando.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			comando.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
			comando.Parameters.Add("cur_cte_intervalo", OracleType.Cursor).Direction = ParameterDirection.Output;

			
			int notaMaxTeorica = 0;
			try
			{
				con.Open();

				OracleDataReader dr = Classe.DBReader();
				dr = comando.ExecuteReader();
				dr.Read();

				// An empty nota_min means the procedure found nothing to send. Sending is then
				// disabled, and the range fields keep whatever values they held before.
				if (dr["nota_min"].ToString() == String.Empty)
				{
					MessageBox.Show("Não existem Conhecimentos a serem enviados para a Receita Federal.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					txtNFfinal.Enabled = false;
					btGerarNFeLote.Enabled = false;
				}
				else
				{
					_notaInicial = Convert.ToInt32(dr["nota_min"].ToString());
					_notaFinal = Convert.ToInt32(dr["nota_max"].ToString());
					// nota_media is an upper bound for the batch. For example, min 100, max 180
					// and media 150 give a range of 100 to 150.
					notaMaxTeorica = Convert.ToInt32(dr["nota_media"].ToString());
					_idLote = Convert.ToInt32(dr["lote"].ToString());

					txtNFfinal.Enabled = true;
					btGerarNFeLote.Enabled = true;
				}

				// When nothing was found, notaMaxTeorica is still 0, so an earlier positive
				// _notaFinal is cut down to 0 here before it is shown.
				if (_notaFinal > notaMaxTeorica)
					_notaFinal = notaMaxTeorica;

				txtNFinicial.Text = _notaInicial.ToString();
				txtNFfinal.Text = _notaFinal.ToString();
				gbNFeLote.Text = " Lote " + _idLote.ToString() + " ";
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
				comando.Dispose();
				con.Close();
				con.Dispose();
			}
			finally
			{
				comando.Dispose();
				con.Close();
				con.Dispose();
			}

			if (_numeroSerie == String.Empty)
				_numeroSerie = "-1";
		}

		/// <summary>
		/// Clicking header row 0 over column 3 or column 6 ticks or clears every data row in that
		/// column. Row 0 is skipped because it is the header.
		/// </summary>
		private void _gridResumo_Click(System.Object sender, System.EventArgs e)
		{
			if (_gridResumo.MouseRow == 0 && _gridResumo.MouseCol == 3)
			{
				// Both columns share _flagSelecao. A click on one header therefore sets which
				// action the next click on either header will take.
				if (_flagSelecao)
				{
					for (int i = 1; i < _gridResumo.Rows.Count; i++)
					{
						_gridResumo.SetCellCheck(i, 3, CheckEnum.Checked);
					}
					_flagSelecao = false;
				}
				else
				{
					for (int i = 1; i < _gridResumo.Rows.Count; i++)
					{
						_gridResumo.SetCellCheck(i, 3, CheckEnum.Unchecked);
					}
					_flagSelecao = true;
				}
			}
			if (_gridResumo.MouseRow == 0 && _gridResumo.MouseCol == 6)
			{
				if (_flagSelecao)
				{
					for (int i = 1; i < _gridResumo.Rows.Count; i++)
					{
						_gridResumo.SetCellCheck(i, 6, CheckEnum.Checked);
					}
					_flagSelecao = false;
				}
				else
				{
					for (int i = 1; i < _gridResumo.Rows.Count; i++)
					{
						_gridResumo.SetCellCheck(i, 6, CheckEnum.Unchecked);
					}
					_flagSelecao = true;
				}
			}
		}

		/// <summary>
		/// Reads the data of the chosen certificate through util2G and keeps asking the user for
		/// another one while it is rejected and the user answers Yes. It returns the accepted
		/// certificate name, or an empty string if the user gives up.
		/// </summary>
		private string nomeCertificado(string pNome, string pCNPJ)
		{
			string msgErr = String.Empty;
			string titular = String.Empty;
			string numeroSerieCertificado = String.Empty;
			string cpfcnpj = String.Empty;
			string nomeca = String.Empty;
			string validadeInicio = String.Empty;
			string validadeFim = String.Empty;
			bool certificadoValido = true;

			DialogResult resposta;

			do
			{
				resposta = DialogResult.No;

				int retorno = util2G.PegaDadosCertificado(ref pNome, ref msgErr, ref titular, ref cpfcnpj, ref numeroSerieCertificado, ref nomeca, ref validadeInicio, ref validadeFim);

				// Return codes of 6004 and above are treated as errors, and msgErr holds the
				// message shown for them.
				if (retorno >= 6004)
				{
					resposta = MessageBox.Show(msgErr + "\nDeseja selecionar um novo Certificado?", "cte Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					certificadoValido = false;
					// The name is cleared so the next call to PegaDadosCertificado receives an
					// empty name. If the user answers No, this empty name is also what the method
					// returns.
					pNome = String.Empty;
				}
				else if (cpfcnpj.Substring(0, 8) != pCNPJ.Substring(0, 8))
				{
					resposta = MessageBox.Show("Este Certificado não pertence a esta empresa.\nDeseja selecionar um novo Certificado?", "cte Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					certificadoValido = false;
					pNome = String.Empty;
				}
				else
					certificadoValido = true;
			}
			while (resposta == DialogResult.Yes);

			if (certificadoValido)
			{
				OracleConnection con = Classe.ConexaoBanco();

				// Single quotes are doubled so a name that contains an apostrophe does not end the
				// SQL string literal.
				string sql = "UPDATE sist_empresa SET nfe_certificado = '" + (pNome ?? String.Empty).Replace("'", "''")
					+ "' WHERE empresa = " + _empresa
					+ " AND filial = " + _filial;

				bool sucesso = Classe.ExecutaDML(con, sql);

				if (!sucesso)
				{
					MessageBox.Show("Não foi possível realizar a atualização do Certificado no Banco de Dados da Empresa: " + sql, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}

			// The holder is stored even when the certificate was rejected, because titular holds
			// whatever the last PegaDadosCertificado call returned.
			_titularCertificado = titular;

			return pNome;
		}

		/// <summary>
		/// Rebuilds the summary grid from scratch each time. It has six columns, no fixed columns
		/// and only the header row, and only column 4 is editable. Rows are expected to be added by
		/// the caller.
		/// </summary>
		private void montaGradeResumo()
		{
			try
			{
				_gridResumo.Dispose();
			}
			catch { }

			btImprimir.Enabled = true;
			btXMLDanfe.Enabled = true;

			_gridResumo = new C1.Win.C1FlexGrid.C1FlexGrid();
			_gridResumo.Size = new System.Drawing.Size(400, 200);
			_gridResumo.Dock = DockStyle.Fill;
			_gridResumo.VisualStyle = C1.Win.C1FlexGrid.VisualStyle.Office2007Blue;
			_gridResumo.Styles.Alternate.BackColor = ProfessionalColors.ToolStripGradientMiddle;
			_gridResumo.FocusRect = C1.Win.C1FlexGrid.FocusRectEnum.Solid;
			_gridResumo.SelectionMode = C1.Win.C1FlexGrid.SelectionModeEnum.Row;
			_gridResumo.Cols.Count = 6;
			_gridResumo.Rows.Count = 1;
			_gridResumo.Cols.Fixed = 0;
			_gridResumo.Location = new System.Drawing.Point(0, 0);

			_gridResumo.Cols[0].AllowEditing = false;
			_gridResumo.Cols[0].AllowDragging = false;
			_gridResumo.Cols[0].Width = 65;

			_gridResumo.Cols[1].AllowEditing = false;
			_gridResumo.Cols[1].AllowDragging = false;
			_gridResumo.Cols[1].Width = 35;

			_gridResumo.Cols[2].AllowEditing = false;
			_gridResumo.Cols[2].AllowDragging = false;
			_gridResumo.Cols[2].Width = 95;

			_gridResumo.Cols[3].AllowEditing = false;
			_gridResumo.Cols[3].AllowDragging = false;
			_gridResumo.Cols[3].Width = 360;

			_gridResumo.Cols[4].AllowEditing = true;
			_gridResumo.Cols[4].AllowDragging = true;
			_gridResumo.Cols[4].Width = 60;

			_gridResumo.Cols[5].AllowEditing = false;
			_gridResumo.Cols[5].AllowDragging = false;
			_gridResumo.Cols[5].Width = 60;

			_gridResumo.Cols[0].Caption = "Conhecimento";
			_gridResumo.Cols[1].Caption = "Série";
			_gridResumo.Cols[2].Caption = "Data Emissão";
			_gridResumo.Cols[3].Caption = "Chave cte";
			_gridResumo.Cols[4].Caption = "CTeDanfe";
			_gridResumo.Cols[5].Caption = "Impresso";

			_gridResumo.Select(0, 0);

			// The click handler is attached to each new grid instance, since the old grid and its
			// handler were disposed above.
			_gridResumo.Click += _gridResumo_Click;

			painelResumoNFeLote.Controls.Add(_gridResumo);
		}

		/// <summary>
		/// Writes XML that failed to process into the ErroXML subfolder and returns the path. No
		/// separator is added, so _pastaNFE must end with a backslash here. For example, batch 12
		/// and pNotaSerie "345-1" give ErroXML\Lote-12-Nota-345-1.xml.
		/// </summary>
		private String criaArquivo(String pNotaSerie, String pXmlNfe)
		{
			string nomeArquivo = _pastaNFE + "ErroXML\\Lote-" + _idLote + "-Nota-" + pNotaSerie + ".xml";

			// Cria arquivo de saida para representar a NFe
			System.IO.FileStream Arquivo =
				new System.IO.FileStream(nomeArquivo, System.IO.FileMode.Create);
			System.IO.StreamWriter ArqTXT =
				new System.IO.StreamWriter(Arquivo, System.Text.Encoding.UTF8);

			ArqTXT.Write(pXmlNfe);
			ArqTXT.Flush();
			ArqTXT.Close();

			Arquivo.Close();
			return nomeArquivo;
		}

		/// <summary>
		/// Wraps the signed document XML and the protNFe element cut from the authority's response
		/// in an nfeProc root that carries ide_verProc as its version.
		/// </summary>
		private String ajustaXML(String xmlNota, String xmlResposta)
		{
			String nfeProcXML = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><nfeProc xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" versao=\"" + ide_verProc + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">";

			// The search starts at index 1, so a match at the very start of the response is not
			// found.
			int i = xmlResposta.IndexOf("<protNFe versao", 1);
			// 10 is the length of "</protNFe>", so the slice includes the closing tag. If the
			// opening tag is at 40 and the closing tag at 500, then j is 510 and 470 characters
			// are copied.
			int j = xmlResposta.IndexOf("</protNFe>", i) + 10;

			String strProtNFE = xmlResposta.Substring(i, j - i);

			// Only a declaration written exactly as shown, with no space before "?>", is removed.
			// Any other form would remain inside the new root.
			nfeProcXML += xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + strProtNFE;
			nfeProcXML += "</nfeProc>";

			return nfeProcXML;
		}

		/// <summary>
		/// Builds the protocol block itself from four values in the response, instead of copying
		/// the response's protNFe. The block always records environment 1 and status 100.
		/// </summary>
		private String ajustaXMLRetorno(String xmlNota, String xmlResposta, String pChaveNFE)
		{
			// Each offset is the length of its opening tag: 7 for "<nProt>", 10 for "<verAplic>",
			// 8 for "<digVal>" and 10 for "<dhRecbto>". Each of the four tags is expected in the
			// response after its first character.
			int i = xmlResposta.IndexOf("<nProt>", 1) + 7;
			int j = xmlResposta.IndexOf("</nProt>", i);
			string nProt = xmlResposta.Substring(i, j - i);
			i = xmlResposta.IndexOf("<verAplic>", 1) + 10;
			j = xmlResposta.IndexOf("</verAplic>", i);
			string verAplic = xmlResposta.Substring(i, j - i);
			i = xmlResposta.IndexOf("<digVal>", 1) + 8;
			j = xmlResposta.IndexOf("</digVal>", i);
			string digVal = xmlResposta.Substring(i, j - i);
			i = xmlResposta.IndexOf("<dhRecbto>", 1) + 10;
			j = xmlResposta.IndexOf("</dhRecbto>", i);
			string dhRecbto = xmlResposta.Substring(i, j - i);

			string strProtNFE = "<protNFe versao=\"" + ide_verProc + "\"><infProt Id=\"ID" + nProt + "\"><tpAmb>1</tpAmb><verAplic>" + verAplic + "</verAplic><chNFe>" + pChaveNFE + "</chNFe><dhRecbto>" + dhRecbto + "</dhRecbto><nProt>" + nProt +
								"</nProt><digVal>" + digVal + "</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe>";

			string nfeProcXML = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><nfeProc xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" versao=\"" + ide_verProc + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">";
			nfeProcXML += xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + strProtNFE;
			nfeProcXML += "</nfeProc>";

			return nfeProcXML;
		}

		/// <summary>
		/// Uses anonymous PL/SQL to create a temporary CLOB and a temporary BLOB. It renders the
		/// fixed text of codBarraLote as a JPEG barcode, writes the image bytes into the BLOB, and
		/// saves it to one fixed coml_nota row, all inside one transaction.
		/// </summary>
		private void btteste_Click(object sender, EventArgs e)
		{
			Classe.Sessao = _sessaoAmbiente;
			OracleConnection con = Classe.ConexaoBanco();
			con.Open();
			OracleCommand cmd = con.CreateCommand();

			// The transaction must start before the temporary LOBs are created, because they are
			// written and saved inside it.
			OracleTransaction Trans = con.BeginTransaction();
			cmd.Transaction = Trans;
			cmd.CommandText = "declare xx clob; yy blob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;  dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
			cmd.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
			cmd.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
			cmd.ExecuteNonQuery();

			System.IO.MemoryStream ms = new System.IO.MemoryStream();

			codBarraLote.Text = "42100982915620000115550040000000341233689484";
			ImgBarra.Image = codBarraLote.GetImage(System.Drawing.Imaging.ImageFormat.Jpeg);

			ImgBarra.Image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
			byte[] arrImage = ms.ToArray();

			// Parameters[1] is tempblob, the second output added above. The CLOB is created but
			// never used.
			OracleLob valueLOB = (OracleLob)cmd.Parameters[1].Value;

			// grava imagem no Blob
			valueLOB.BeginBatch(OracleLobOpenMode.ReadWrite);
			valueLOB.Write(arrImage, 0, arrImage.Length);
			valueLOB.EndBatch();

			cmd.Parameters.Clear();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "UPDATE coml_nota set codigo_barras_nfe= :blb  where empresa = 999 and filial = 0 and nota_fiscal = 34 and serie = '4'";
			cmd.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = valueLOB;

			try
			{
				cmd.ExecuteNonQuery();
				Trans.Commit();
			}
			catch (OracleException ex)
			{
				// On a database error the exception is wrapped and rethrown without a rollback.
				// The finally block still disposes the command and transaction and closes the
				// connection.
				throw new Exception("Erro na atualização do xml na nota ", ex);
			}
			finally
			{
				cmd.Dispose();
				Trans.Dispose();
				con.Close();
			}
		}

		/// <summary>
		/// Copies the stored processed XML of a document whose situacao is 0 into
		/// _pastaNFE\&lt;number&gt;_&lt;series&gt;.xml. It returns false when there is no row or
		/// the column is empty.
		/// </summary>
		private Boolean geraXml(String pNotaFiscal, String pSerie, String pCaminho)
		{

			string strXmlNota;

			Classe.Sessao = _sessaoAmbiente;
			OracleConnection con = Classe.ConexaoBanco();
			OracleCommand comando = con.CreateCommand();
			comando.CommandType = CommandType.Text;
			comando.CommandText = "SELECT xml_proccte FROM coml_cteos WHERE empresa = :p_empresa AND filial = :p_filial AND conhecimento = :p_conhecimento AND serie = :p_serie and situacao = 0";
			comando.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			comando.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			comando.Parameters.Add("p_conhecimento", OracleType.VarChar).Value = (object)pNotaFiscal ?? DBNull.Value;
			comando.Parameters.Add("p_serie", OracleType.VarChar).Value = (object)pSerie ?? DBNull.Value;

			try
			{
				con.Open();
				object valor = comando.ExecuteScalar();
				// An empty string stands for both no row (null) and a NULL column, so the length
				// check below covers both cases.
				strXmlNota = (valor == null || valor == DBNull.Value) ? String.Empty : valor.ToString();
			}
			finally
			{
				comando.Dispose();
				con.Close();
				con.Dispose();
			}

			if (strXmlNota.Length < 1)
			{
				pCaminho = "";
				return false;
			}

			pCaminho = _pastaNFE + pNotaFiscal + "_" + pSerie + ".xml";

			// Cria arquivo de saida para representar a NFe
			System.IO.FileStream Arquivo =
				new System.IO.FileStream(pCaminho, System.IO.FileMode.Create);
			System.IO.StreamWriter ArqTXT =
				new System.IO.StreamWriter(Arquivo, System.Text.Encoding.UTF8);

			ArqTXT.Write(strXmlNota);
			ArqTXT.Flush();
			ArqTXT.Close();

			Arquivo.Close();

			return true;
		}

		/// <summary>
		/// Stores today's date as the send date for every document number in a comma-separated
		/// list. Each number gets its own bind parameter, so "10, 11" becomes ":p_nota0, :p_nota1"
		/// with the values "10" and "11".
		/// </summary>
		private Boolean salvaDataEnvioEmail(String nota, String serie)
		{
			Classe.Sessao = _sessaoAmbiente;
			OracleConnection con = Classe.ConexaoBanco();
			OracleCommand comando = con.CreateCommand();
			try
			{
				// A null or empty list still produces one parameter, holding an empty string.
				string[] notas = (nota ?? String.Empty).Split(',');
				StringBuilder lista = new StringBuilder();
				for (int i = 0; i < notas.Length; i++)
				{
					if (i > 0)
						lista.Append(", ");
					lista.Append(":p_nota" + i);
					comando.Parameters.Add("p_nota" + i, OracleType.VarChar).Value = notas[i].Trim();
				}

				string sql = "UPDATE coml_cteos SET envio_email = :p_envio WHERE empresa = :p_empresa"
							+ " AND filial = :p_filial"
							+ " AND conhecimento in( " + lista.ToString() + ")"
							+ "  AND serie = :p_serie";

				comando.CommandType = CommandType.Text;
				comando.CommandText = sql;
				// The date is stored as text in the current culture's short date format.
				comando.Parameters.Add("p_envio", OracleType.VarChar).Value = DateTime.Now.ToShortDateString();
				comando.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
				comando.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
				comando.Parameters.Add("p_serie", OracleType.VarChar).Value = serie ?? String.Empty;

				con.Open();
				comando.ExecuteNonQuery();
				return true;
			}
			catch (Exception ex)
			{
				// The message is left in resumoEmail, where it is read as the sequel to an earlier
				// success message.
				resumoEmail = "Porém não foi possível salvar a Data de Envio. " + ex.Message;
				return false;
			}
			finally
			{
				comando.Dispose();
				con.Close();
				con.Dispose();
			}
		}

		/// <summary>
		/// Packs the document XML, its PDF and, when EnviaBoleto is the text "Checked", the payment
		/// slip PDF into ArquivosZip\&lt;number&gt;_&lt;series&gt;.zip under caminhoXML. That
		/// folder must already exist, which criaPastaArquivosZip ensures.
		/// </summary>
		private bool criarArquivoZip(string nota, string serie, string caminhoXML, string EnviaBoleto)
		{
			ZipFile zip = ZipFile.Create(caminhoXML + "\\ArquivosZip\\" + nota + "_" + serie + ".zip");
			try
			{
				String path;
				zip.BeginUpdate();

				// Coloco o XML referente a NFe
				path = caminhoXML + "\\" + nota + "_" + serie + ".xml";
				// The name transform strips the folder part, so each entry is stored under its
				// bare file name.
				zip.NameTransform = new ZipNameTransform(path.Substring(0,path.LastIndexOf("\\")));
				zip.Add(path);
				
				// Coloco o PDF (DANFE)
				path = caminhoXML + "\\" + nota + "_" + serie + ".pdf";
				zip.NameTransform = new ZipNameTransform(path.Substring(0, path.LastIndexOf("\\")));
				zip.Add(path);

				// Coloco o PDF referente ao boleto caso exista
				if (EnviaBoleto == "Checked")
				{
					// The space before ".pdf" is part of the expected file name. enviarEmail uses
					// the same name.
					path = caminhoXML + "\\" + nota + "_" + serie + "_BoletoNF .pdf";
					zip.NameTransform = new ZipNameTransform(path.Substring(0, path.LastIndexOf("\\")));
					zip.Add(path);
				}

				zip.CommitUpdate();

				return true;
			}
			catch (Exception ex)
			{
				resumoEmail = "Não foi possível criar o arquivo ZIP. " + ex.Message;
				return false;
			}
			finally
			{
				// The zip is closed whether or not the update succeeded. A missing input file ends
				// up in the catch block, and the method returns false.
				zip.Close();
			}
		}

		/// <summary>
		/// Returns false instead of throwing when the folder cannot be checked or created.
		/// </summary>
		private bool criaPastaArquivosZip()
		{
			try
			{
				if (!Directory.Exists(_pastaNFE + "\\ArquivosZip"))
				{
					Directory.CreateDirectory(_pastaNFE + "\\ArquivosZip");
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Fills the shared email message and sends it through the shared smtp client. It attaches
		/// the XML, the PDF, the optional slip and the zip built by criarArquivoZip, so the zip
		/// must be created first. Any failure is reported through resumoEmail.
		/// </summary>
		private Boolean enviarEmail(string nota, string serie, string EnviaBoleto)
		{
			Attachment arq;

			try
			{
				email.Subject = "NFe " + nota + "_" + serie + " - " + nomeFantasiaRemetente;

				email.IsBodyHtml = true;

				email.Body = "<font face='calibri'>Prezado (a)<br><br>Em Anexo segue Conhecimento de Transporte Eletrônico (CT-e ) da Empresa:<br>"
					+ "<b>" + nomeFantasiaRemetente + "<br>"
					+ "CNPJ: " + cnpjEmpresaRemetente + "</b><br><br>"
					+ "Para a Empresa:<br>"
					+ "<b>" + nomeDestinatario + "<br>"
					+ "CNPJ: " + cnpjDestinatario + "</b><br><br>"
					+ "Número da CTe: " + nota + "<br>Série da CTe: " + serie + "<br>Valor Faturado: " + "R$ " + valorFaturado.ToString("##,###,###,##0.00") + "<br>" + "Chave de Acesso: <b>" + chaveDestinatario + "</b><br><br>"
					+ "<p align='justify'>Caso não consiga abrir o arquivo pdf ou xml, favor descompactar o arquivo "
					+ nota + "_" + serie + ".zip"
					+ ". Caso seja necessário a mudança do e-mail para enviar a NFe, favor responder este e-mail, informando o novo e-mail para mudança.</p>"
					+ "<p align='justify'>Para verificar a validade da assinatura e autenticidade do arquivo XML o destinatário tem à disposição o aplicativo \"visualizador\", desenvolvido pela Receita Federal do Brasil - disponível na opção \"download\" do Portal Nacional da NF-e (<a href='www.cte.fazenda.gov.br/portal/'> www.cte.fazenda.gov.br/portal/</a>) <br>ou pode consultar (<a href= 'dfe-portal.svrs.rs.gov.br/Cte/Consulta'> dfe-portal.svrs.rs.gov.br/Cte/Consulta </a>) ou poderá ler o Qrcode abrirá automaticamente  CT-e.<br>"
					+ "Tanto o emitente, quanto o destinatário da CT-e deverão conservar a CT-e em arquivo XML pelo prazo previsto na legislação, para apresentação ao fisco quando solicitado, e utilizar o código \"55\" na escrituração da CT-e para identificar o modelo.</p>"
					+ "<p>CT-e gerada por Belvebex® Tecnologia - <a href='www.belvebex.com.br'>www.belvebex.com.br</a>.</p>"
					+ "<br>Atenciosamente<br><br>"
					+ "___________________________________________<br>"
					+ "<b>" + nomeFantasiaRemetente + "</b><br>"
					+ nomeRazaoRemetente + "<br>"
					+ cnpjEmpresaRemetente + "<br>"
					+ foneEmpresaRemetente + ".</font>";

				// Attachments from the previous send are disposed before the list is cleared,
				// which releases their open file handles on the same folder.
				foreach (Attachment anexo in email.Attachments) anexo.Dispose();
				email.Attachments.Clear();
				arq = new Attachment(_pastaNFE + "\\" + nota + "_" + serie + ".xml");
				email.Attachments.Add(arq);

				arq = new Attachment(_pastaNFE + "\\" + nota + "_" + serie + ".pdf");
				email.Attachments.Add(arq);

				if (EnviaBoleto == "Checked")
				{
					arq = new Attachment(_pastaNFE + "\\" + nota + "_" + serie + "_BoletoNF .pdf");
					email.Attachments.Add(arq);
				}

				arq = new Attachment(_pastaNFE + "\\ArquivosZip\\" + nota + "_" + serie + ".zip");
				email.Attachments.Add(arq);

				smtp.Send(email);

				return true;
			}
			catch (Exception ex)
			{
				resumoEmail = ex.Message;
				return false;
			}
		}
	}
}
