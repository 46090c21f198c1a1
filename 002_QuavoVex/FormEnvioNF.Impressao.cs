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
		private void btEnviarEmail_Click(object sender, EventArgs e)
		{
			string xt = string.Empty;
			string xt2 = string.Empty;
			this.NfeRepresSelecionado = string.Empty;
			this.NfeTranspSelecionado = string.Empty;
			bool flag = false;
			string str = this._pastaNFE + "\\";
			int num = 0;
			if (!this.criaPastaArquivosZip())
			{
				MessageBox.Show("Não foi possível criar a pasta 'ArquivosZip' em " + str + "\nCrie a pasta manualmente no endereço indicado e repita o processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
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
						xt = this._gridResumo.GetCellCheck(i, 6).ToString();
						xt2 = this._gridResumo.GetCellCheck(i, 9).ToString();
						this.NfeRepresSelecionado = this._gridResumo.GetCellCheck(i, 10).ToString();
						this.NfeTranspSelecionado = this._gridResumo.GetCellCheck(i, 11).ToString();
						if (xt2 == "Checked")
						{
							xt = "Checked";
						}
						if (this.NfeRepresSelecionado == "Checked")
						{
							xt = "Checked";
						}
						if (this.NfeTranspSelecionado == "Checked")
						{
							xt = "Checked";
						}
						if (xt == "Checked")
						{
							flag = true;
							string text3 = this._gridResumo.GetData(i, 0).ToString();
							string text4 = this._gridResumo.GetData(i, 1).ToString();
							num++;
							try
							{
								this.gridEmail.AddItem(text3 + "\t" + text4 + "\tAguarde, Processando E-mail...");
								this.lbMensagemStatus.Text = "Preparando Arquivos para o E-mail...";
								if (!File.Exists(str + "\\" + text3 + "_" + text4 + "_NF.pdf"))
								{
									this.gridEmail.SetData(num, 2, "Falha no Envio. É necessária a geração do arquivo PDF desta nota para o envio do E-mail.");
								}
								else
								{
									if (xt2 == "Checked" && !File.Exists(str + "\\" + text3 + "_" + text4 + "_BoletoNF .pdf"))
									{
										this.gridEmail.SetData(num, 2, "Falha no Envio. É necessária a geração do arquivo PDF deste boleto para o envio do E-mail.");
									}
									else
									{
										if (!this.geraXml(text3, text4, str))
										{
											this.gridEmail.SetData(num, 2, "Falha no Envio. Não foi possível gerar o Arquivo XML.");
										}
										else
										{
											if (!this.criarArquivoZip(text3, text4, str, xt2))
											{
												this.gridEmail.SetData(num, 2, "Falha no Envio. " + this.resumoEmail);
											}
											else
											{
												this.lbMensagemStatus.Text = "Buscando Dados do Destinatário...";
												this.emailDestinatario = string.Empty;
												this.email.To.Clear();
												this.email.CC.Clear();
												if (!this.dadosDestinatarioEmail(text3, text4))
												{
													this.gridEmail.SetData(num, 2, this.resumoEmail);
												}
												else
												{
													this.lbMensagemStatus.Text = "Enviando o E-mail...";
													if (!this.enviarEmail(text3, text4, xt2))
													{
														this.gridEmail.SetData(num, 2, "Falha no Envio. " + this.resumoEmail);
													}
													else if (this.salvaDataEnvioEmail(text3, text4))
													{
														this.gridEmail.SetData(num, 2, "E-mail enviado com Sucesso!");
														this._gridResumo.SetData(i, 5, "E-mail:   " + DateTime.Now.ToShortDateString() + "." + this._gridResumo.GetData(i, 5).ToString().Substring(21));
														this._gridResumo.SetCellImage(i, 5, Resources.enviado);
													}
													else
													{
														this.gridEmail.SetData(num, 2, "E-mail enviado com sucesso, " + this.resumoEmail);
													}
												}
											}
										}
									}
								}
							}
							catch (Exception ex3)
							{
								this.gridEmail.SetData(num, 2, ex3.Message);
							}
						}
					}
					if (!flag)
					{
						this.gridEmail.Dispose();
						MessageBox.Show("Selecione as Notas que deseja enviar por E-mail.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else
					{
						this.painelMenuNFeLote.Enabled = false;
						this.panelResumoEmail.Visible = true;
					}
				}
			}
			catch (Exception ex4)
			{
				MessageBox.Show(ex4.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				this.email.Dispose();
				this.lbMensagemStatus.Text = "";
				Cursor.Current = Cursors.Default;
			}
		}

		private void btGerarPDFlote_Click(object sender, EventArgs e)
		{
			string text = "";
			string filename = "rwrun60.exe";
			bool flag = false;
			char value = Convert.ToChar(34);
			if (this._gridResumo.Rows.Count == 0)
			{
				MessageBox.Show("Informe pelo menos uma nota para Gerar o PDF.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			if (this._tipoLayout == 1)
			{
				text = "rel_danfe_lote.rep";
			}
			else
			{
				if (this._tipoLayout != 2)
				{
					MessageBox.Show("O layout de impressão precisa ser do tipo 1 ou 2, verifique no cadastro de empresa.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
				text = "rel_danfe_2.rep";
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				string str = string.Empty;
				string text2 = string.Empty;
				string xt = string.Empty;
				string text3 = string.Empty;
				this._selecionarconta = "S";
				for (int i = 1; i < this._gridResumo.Rows.Count; i++)
				{
					str = this._gridResumo.GetCellCheck(i, 6).ToString();
					text2 = this._gridResumo.GetCellCheck(i, 9).ToString();
					xt = this._gridResumo.GetData(i, 0).ToString();
					if (text2 == "Checked")
					{
						str = "Checked";
					}
					if (str == "Checked")
					{
						flag = true;
						string str3 = " module='" + this.Classe.PathBelvebex() + text + "' USERID='" + this._StringConexao + "'  p_empresa=" + this._empresa + " p_filial=" + this._filial + " p_login=" + this._usuarioAmbiente + " p_nota_fiscal='" + xt + "' P_ORIGEM=3000 p_serie='" + this._numeroSerie + "' DESTYPE=FILE  DESFORMAT=PDF MODE=DEFAULT  PRINTJOB=NO DESNAME=" + value + this._pastaNFE + xt + "_" + this._numeroSerie + "_NF.pdf" + value;
						str3 += " PARAMFORM='NO' ";
						Process.Start(filename, str3);
						Thread.Sleep(8000);
					}
					if (text2 == "Checked")
					{
						flag = true;
						text3 = this._gridResumo.GetData(i, 8).ToString();
						this.GerarPDF = true;
						this.ImprimirBoleto(text3, xt, this._numeroSerie);
						this._selecionarconta = "N";
					}
				}
				if (flag)
				{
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

		private void btXMLDanfe_Click(object sender, EventArgs e)
		{
			string str = this._pastaNFE + "\\";
			string text = string.Empty;
			bool flag = false;
			bool flag2 = false;
			string text2 = string.Empty;
			try
			{
				if (!Directory.Exists(str))
				{
					Directory.CreateDirectory(str);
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
					text2 = this._gridResumo.GetCellCheck(i, 6).ToString();
					if (text2 == "Checked")
					{
						flag2 = true;
						string text3 = this._gridResumo.GetData(i, 0).ToString();
						string xt = this._gridResumo.GetData(i, 1).ToString();
						if (!this.geraXml(text3, xt, str))
						{
							text = text + text3 + ", ";
						}
						else
						{
							flag = true;
						}
					}
				}
				if (!flag2)
				{
					MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo XML.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else if (flag)
				{
					if (text.Length >= 1)
					{
						MessageBox.Show("Os Arquivos XML estão sendo gerados na pasta " + this._pastaNFE + ".\n\nPorém não foi possível gerar o Arquivo XML da(s) nota(s) " + text.Substring(0, text.Length - 2) + ".", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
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

		private void btImprimir_Click(object sender, EventArgs e)
		{
			string text = "";
			if (this._tipoLayout == 1)
			{
				text = "rel_danfe_lote.rep";
			}
			else
			{
				if (this._tipoLayout != 2)
				{
					MessageBox.Show("O layout de impressão precisa ser do tipo 1 ou 2, verifique no cadastro de Empresa.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
				text = "rel_danfe_2.rep";
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				string text2 = string.Empty;
				string text3 = string.Empty;
				string text4 = string.Empty;
				string text5 = string.Empty;
				string text6 = string.Empty;
				for (int i = 1; i < this._gridResumo.Rows.Count; i++)
				{
					text2 = this._gridResumo.GetCellCheck(i, 6).ToString();
					text6 = this._gridResumo.GetData(i, 7).ToString();
					text3 = this._gridResumo.GetCellCheck(i, 9).ToString();
					if (text2 == "Checked")
					{
						if (text4 != string.Empty)
						{
							text4 += ",";
						}
						text4 += this._gridResumo.GetData(i, 0).ToString();
						if (text6 == "N")
						{
							if (text5 != string.Empty)
							{
								text5 += ",";
							}
							text5 += this._gridResumo.GetData(i, 0).ToString();
							this._gridResumo.SetData(i, 7, 'S');
						}
						if (text3 == "Checked")
						{
							string fileName = this._gridResumo.GetData(i, 0).ToString();
							try
							{
								Process.Start(Convert.ToChar(34) + this._pastaNFE + fileName + "_" + this._numeroSerie + "_BoletoNF .pdf" + Convert.ToChar(34));
							}
							catch (Exception)
							{
								MessageBox.Show("Você deve gerar o PDF do boleto antes de selecionar o boleto para impressão.", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							}
						}
					}
				}
				if (text4 == "")
				{
					MessageBox.Show("Selecione pelo menos uma nota para a Impressão.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else
				{
					string filename = "rwrun60.exe";
					string str3 = " module='" + this.Classe.PathBelvebex() + text + "' USERID='" + this._StringConexao + "'  p_empresa=" + this._empresa + " p_filial=" + this._filial + " p_login=" + this._usuarioAmbiente + " p_nota_fiscal='" + text4 + "' P_ORIGEM=3000 p_serie='" + this._numeroSerie + "'";
					str3 += " PARAMFORM='NO' ";
					if (text5 != "")
					{
						this.Classe.Sessao = this._sessaoAmbiente;
						OracleConnection con = this.Classe.ConexaoBanco();
						bool flag;
						string text7;
						using (OracleCommand comando = new OracleCommand())
						{
							comando.Connection = con;
							string listaNotas = string.Empty;
							string[] notas = text5.Split(',');
							for (int j = 0; j < notas.Length; j++)
							{
								if (listaNotas != string.Empty)
								{
									listaNotas += ", ";
								}
								listaNotas += ":nota" + j;
								comando.Parameters.AddWithValue("nota" + j, notas[j]);
							}
							text7 = "update coml_nota  set impressa = 'S',  modelo = :modelo, login = :login where empresa = :empresa and filial = :filial and nota_fiscal in( " + listaNotas + ")  and serie = :serie";
							comando.CommandText = text7;
							comando.Parameters.AddWithValue("modelo", this._modeloNFE);
							comando.Parameters.AddWithValue("login", Convert.ToInt32(this._usuarioAmbiente));
							comando.Parameters.AddWithValue("empresa", this._empresa);
							comando.Parameters.AddWithValue("filial", this._filial);
							comando.Parameters.AddWithValue("serie", this._numeroSerie);
							try
							{
								if (con.State != ConnectionState.Open)
								{
									con.Open();
								}
								comando.ExecuteNonQuery();
								flag = true;
							}
							catch (Exception)
							{
								flag = false;
							}
						}
						if (!flag)
						{
							MessageBox.Show("Erro na atualização da nota como impressa = sim.\n\n" + text7, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						}
						FormBoleto._loteBoleto = this.Classe.DBRetornaValor("select to_char(sysdate,'DDMMYYHH24MISSSSS') FROM DUAL");
						con.Close();
					}
					Process.Start(filename, str3);
				}
			}
			catch (Exception ex2)
			{
				MessageBox.Show(ex2.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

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
