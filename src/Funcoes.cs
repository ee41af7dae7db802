/*
 * Static helpers for the rest of the program, in independent groups. A sale-price lookup and a
 * seller login check each open and dispose their own TryNFeOnlineEntities context. An XML chain
 * runs from obterXML into obterXMLStream, then obterXmlDocument, then salvarArquivoXML. The
 * remaining helpers mail every file in a folder, shrink product images to fit 250 by 250 pixels,
 * and strip punctuation from text. No state is kept between calls, so the methods can be called in
 * any order.
 */
using RalvaRa.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RalvaRa
{
    /// <summary>
    /// Holds only static methods and no fields, so callers never need an instance.
    /// </summary>
    public class Funcoes
    {
        /// <summary>
        /// Takes the price from the ProdutoPreco row with the latest dataVigencia for the branch
        /// and product, breaking date ties by the highest id. A classification narrows the search.
        /// When no row is found or its preco is missing or not positive, the value falls back to
        /// the classification's vuncom and then to the product's vuncom.
        /// </summary>
        public static decimal obterPrecoVenda(int idFilial, int idProdutoInf, int idProdutoClassificacaoInf = 0)
        {

            TryNFeOnlineEntities db = new TryNFeOnlineEntities();

            // A configuracoes row is expected here, since the classification branch and the final
            // rounding both read its fields.
            configuracoes configuracoes = db.configuracoes.FirstOrDefault();

            ProdutoClassificacao produtoClassificacao = db.ProdutoClassificacao.Where(c => c.id == idProdutoClassificacaoInf).FirstOrDefault();
            produto produto = db.produto.Where(c => c.id == idProdutoInf).FirstOrDefault();
            ProdutoPreco produtoPreco;
            // Zero, which is the default, or a negative id skips classification-specific prices
            // and considers only rows with no classification.
            if (idProdutoClassificacaoInf > 0)
            {
                DateTime? dataUltimoPreco;
                // With this setting on, an unclassified price can win over the classified one when
                // it is more recent. For example, a classified price dated March and an
                // unclassified one dated May yield the May row.
                if (configuracoes.idnSempreConsiderPrecoECustoDoProdutoSeMaisAtual == true)
                {
                    dataUltimoPreco = db.ProdutoPreco.Where(pp =>
                                                                pp.idFilial == idFilial
                                                                && pp.idProduto == idProdutoInf
                                                                && (pp.idProdutoClassificacao == idProdutoClassificacaoInf || pp.idProdutoClassificacao == null)
                                                               )
                                                         .Select(pp => pp.dataVigencia).Max();
                }
                else
                {
                    // With the setting off, only rows of this exact classification are considered
                    // at first.
                    dataUltimoPreco = db.ProdutoPreco.Where(pp =>
                                                                pp.idFilial == idFilial
                                                                && pp.idProduto == idProdutoInf
                                                                && pp.idProdutoClassificacao == idProdutoClassificacaoInf
                                                               )
                                                     .Select(pp => pp.dataVigencia)
                                                     .Max();
                }

                // Each row query repeats the filter of its date query and adds the found date, so
                // it returns one of the rows that produced that maximum.
                if (dataUltimoPreco != null && configuracoes.idnSempreConsiderPrecoECustoDoProdutoSeMaisAtual == true)
                    produtoPreco = db.ProdutoPreco.Where(c => c.idFilial == idFilial && c.idProduto == idProdutoInf && (c.idProdutoClassificacao == idProdutoClassificacaoInf || c.idProdutoClassificacao == null) && c.dataVigencia == dataUltimoPreco).OrderByDescending(c => c.id).FirstOrDefault();
                else
                    if (dataUltimoPreco != null)
                    produtoPreco = db.ProdutoPreco.Where(c => c.idFilial == idFilial && c.idProduto == idProdutoInf && c.idProdutoClassificacao == idProdutoClassificacaoInf && c.dataVigencia == dataUltimoPreco).OrderByDescending(c => c.id).FirstOrDefault();
                else
                {
                    // No date matched, so the lookup retries among unclassified rows. If none
                    // exist either, produtoPreco stays null and the fallbacks below decide the
                    // value.
                    dataUltimoPreco = db.ProdutoPreco.Where(pp =>
                                                            pp.idFilial == idFilial
                                                            && pp.idProduto == idProdutoInf
                                                            && pp.idProdutoClassificacao == null
                                                           )
                                                     .Select(pp => pp.dataVigencia)
                                                     .Max();
                    produtoPreco = db.ProdutoPreco.Where(c => c.idFilial == idFilial && c.idProduto == idProdutoInf && c.idProdutoClassificacao == null && c.dataVigencia == dataUltimoPreco).OrderByDescending(c => c.id).FirstOrDefault();
                }
            }
            else
            {
                // Without a classification, the result is the latest unclassified date and then
                // the newest row on that date.
                var dataUltimoPreco = db.ProdutoPreco.Where(pp =>
                                                            pp.idFilial == idFilial
                                                            && pp.idProduto == idProdutoInf
                                                            && pp.idProdutoClassificacao == null
                                                           )
                                                     .Select(pp => pp.dataVigencia)
                                                     .Max();
                produtoPreco = db.ProdutoPreco.Where(c => c.idFilial == idFilial && c.idProduto == idProdutoInf && c.idProdutoClassificacao == null && c.dataVigencia == dataUltimoPreco).OrderByDescending(c => c.id).FirstOrDefault();
            }

            decimal valor = 0;

            // A stored preco of zero or null counts as no price, so the fallbacks apply. For
            // example, preco 0 with a classification vuncom of 15.90 yields 15.90.
            if (produtoPreco != null
                && produtoPreco.preco.GetValueOrDefault(0) > 0
                )

            {
                valor = produtoPreco.preco.Value;
            }
            else
                if (produtoClassificacao != null)
            {

                // The classification's vuncom is used only when positive. Otherwise the product's
                // own vuncom is used, with null read as 0, so the method can return 0.
                if (produtoClassificacao.vuncom.GetValueOrDefault(0) > 0)
                    valor = produtoClassificacao.vuncom.Value;
                else
                    valor = produto.vuncom.GetValueOrDefault(0);
            }
            else
                valor = produto.vuncom.GetValueOrDefault(0);

            db.Dispose();
            // Rounds to qtdCasasDecimaisPrecoProduto places, or to 10 when that is null.
            // decimal.Round's default is banker's rounding, so 12.345 with 2 places gives 12.34
            // and 12.355 gives 12.36.
            return decimal.Round(valor, configuracoes.qtdCasasDecimaisPrecoProduto ?? 10);
        }

        /// <summary>
        /// Returns true only when usuario parses as a partner id whose senhaApp equals senha
        /// exactly, who is flagged as a seller, and whose idnBaixado is false or null.
        /// </summary>
        public static bool UsuarioValido(string usuario, string senha)
        {

            TryNFeOnlineEntities db = new TryNFeOnlineEntities();

            int codigoUsuario = 0;
            // A non-numeric usuario leaves codigoUsuario at 0, so the lookup searches for id 0
            // instead of failing.
            int.TryParse(usuario, out codigoUsuario);
            parceiro parceiro = db.parceiro.Where(pa => pa.id == codigoUsuario
                                                        && pa.senhaApp == senha
                                                        && pa.idnVendedor == true
                                                        && (pa.idnBaixado == false || pa.idnBaixado == null)
                                                  )
                                           .FirstOrDefault();
            db.Dispose();

            return parceiro != null;
        }

        /// <summary>
        /// Serializes objeto to a compact XML string with no declaration, no indentation and no
        /// added line breaks.
        /// </summary>
        public static string obterXML(Object objeto)
        {
            // GetType() makes a null objeto throw before anything is written. It also means the
            // root element follows the runtime type, not the declared parameter type.
            XmlSerializer serializer = new XmlSerializer(objeto.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // UTF8Encoding(false) writes no byte order mark, so the decoded string does not
                // begin with an invisible U+FEFF character.
                settings.Encoding = new UTF8Encoding(false);
                settings.OmitXmlDeclaration = true;
                settings.Indent = false;
                settings.NewLineHandling = NewLineHandling.None;
                settings.NewLineOnAttributes = false;
                settings.NamespaceHandling = NamespaceHandling.Default;

                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    serializer.Serialize(writer, objeto);
                }

                // The writer's using block has already ended, which flushes all output into the
                // stream before its bytes are read here.
                string XML = Encoding.UTF8.GetString(stream.ToArray());
                return XML;
            }
        }

        /// <summary>
        /// Returns the XML of objeto as UTF-8 bytes in a new stream positioned at the start. The
        /// caller owns the stream and is responsible for disposing it.
        /// </summary>
        public static MemoryStream obterXMLStream(Object objeto)
        {
            string XML = obterXML(objeto);
            byte[] byteArray = Encoding.UTF8.GetBytes(XML);
            MemoryStream stream = new MemoryStream(byteArray);
            stream.Flush();
            stream.Position = 0;

            return stream;
        }

        /// <summary>
        /// Loads the serialized XML into an XmlDocument, keeping the serializer's exact text.
        /// </summary>
        public static XmlDocument obterXmlDocument(Object objeto)
        {
            XmlDocument xDoc = new XmlDocument();
            // A null resolver stops the loader from fetching any external DTD or entity the text
            // might refer to.
            xDoc.XmlResolver = null;
            // Whitespace-only text nodes are kept as serialized instead of being dropped on load.
            xDoc.PreserveWhitespace = true;
            xDoc.Load(obterXMLStream(objeto));

            return xDoc;
        }

        /// <summary>
        /// Writes the XML of objeto to caminhoArquivo, replacing any existing file at that path.
        /// </summary>
        public static void salvarArquivoXML(Object objeto, string caminhoArquivo)
        {
            XmlDocument xDoc = obterXmlDocument(objeto);
            xDoc.Save(caminhoArquivo);
        }
        
        /// <summary>
        /// caminhoArquivo names a directory, not a file. Every file directly inside it is attached
        /// to one HTML message for a fixed recipient, and subfolders are not searched.
        /// </summary>
        public static void EnviarEmail(string caminhoArquivo)
        {
            try
            {
                System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
                mail.To.Add("destinatario@empresa.example");
                mail.From = new System.Net.Mail.MailAddress("desenvolvimento@empresa.example", "Desenvolvimento DraraZo", System.Text.Encoding.UTF8);
                mail.Subject = "Arquivos MelreRa";
                mail.SubjectEncoding = System.Text.Encoding.UTF8;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.IsBodyHtml = true;

                string[] files = System.IO.Directory.GetFiles(caminhoArquivo);
                foreach (string file in files)
                {
                    if (System.IO.File.Exists(file))
                    {
                        System.Net.Mail.Attachment attachment;
                        attachment = new System.Net.Mail.Attachment(file);
                        mail.Attachments.Add(attachment);
                    }
                }


                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();

                // The SMTP password comes from the senhaEmail app setting. Port 587 with EnableSsl
                // uses STARTTLS on the mail submission port.
                smtp.Credentials = new System.Net.NetworkCredential("desenvolvimento@empresa.example", System.Configuration.ConfigurationManager.AppSettings["senhaEmail"]);
                smtp.Port = 587;
                smtp.Host = "smtp.gmail.com";
                smtp.EnableSsl = true;

                // Send blocks until the server answers. Any exception here or earlier, such as a
                // missing directory or a rejected login, is caught below, and the method returns
                // with no signal to the caller.
                smtp.Send(mail);
                smtp.Dispose();
                mail.Dispose();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Scales an image to fit a 250 by 250 box, keeping its aspect ratio, and returns it as
        /// JPEG bytes. Images smaller than the box are enlarged to fit it too. Null input returns
        /// null.
        /// </summary>
        public static Byte[] redimensionarImagemProduto(Byte[] imagemArray)
        {
            if (imagemArray == null) return null;
            
            try
            {
                // GDI+ reads the image from its stream while it is drawn, so the stream stays open.
                System.Drawing.Image image = System.Drawing.Image.FromStream(new MemoryStream(imagemArray));

                int larguraMaxima = 250;
                int alturaMaxima = 250;
                int largura = 0;
                int altura = 0;
                // The longer side becomes 250 and the other side is scaled by the same ratio and
                // truncated. For example, 1000×500 gives a ratio of 0.25 and a size of 250×125,
                // and 300×600 gives 125×250. Square images take the else branch and become
                // 250×250.
                if (image.Width > image.Height)
                {
                    decimal percentual = (decimal)larguraMaxima / (decimal)image.Width;
                    largura = larguraMaxima;
                    decimal alturaD = image.Height * percentual;
                    // Truncation can reach 0 for very thin images; 1000×3 gives 0.75, which
                    // truncates to 0. The Bitmap constructor then throws, and the catch returns
                    // null.
                    altura = (int)alturaD;

                }
                else
                {
                    decimal percentual = (decimal)alturaMaxima / (decimal)image.Height;
                    altura = alturaMaxima;
                    decimal larguraD = image.Width * percentual;
                    largura = (int)larguraD;

                }

                using (Bitmap newimage = new Bitmap(largura, altura))
                {

                    Graphics g = Graphics.FromImage(newimage);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                    
                    Rectangle rect = new Rectangle(0, 0, largura, altura);

                    g.DrawImage(image,
                                rect,
                                0,
                                0,
                                image.Width,
                                image.Height,
                                GraphicsUnit.Pixel);
                    g.Dispose();

                    // The 24-bit RGB format has no alpha channel, matching JPEG, which cannot
                    // store one either.
                    using (Bitmap b3 = new Bitmap(largura, altura, PixelFormat.Format24bppRgb))
                    {
                        // b3 starts at 72 DPI. fimg is then given the source's own resolution when
                        // both of the source's values are positive.
                        b3.SetResolution(72.0f, 72.0f);
                        Graphics g3 = Graphics.FromImage(b3);
                        g3.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g3.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g3.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g3.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;

                        g3.DrawImage(image, new Rectangle(0, 0, largura, altura), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);

                        using (Bitmap fimg = new Bitmap(b3))
                        {
                            if (image.HorizontalResolution > 0 && image.VerticalResolution > 0)
                                fimg.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                            Graphics g4 = Graphics.FromImage(fimg);

                            System.Drawing.Imaging.ImageAttributes att = new System.Drawing.Imaging.ImageAttributes();
                            ColorMap cm = new ColorMap();
                            cm.OldColor = Color.FromArgb(255, 0, 255, 0);
                            cm.NewColor = Color.FromArgb(0, 0, 0, 0);
                            ColorMap[] colorMap = new ColorMap[] { cm };
                            att.SetRemapTable(colorMap, ColorAdjustType.Bitmap);

                            float[][] matrixItems = {
                                                        new float[] {1, 0, 0, 0, 0},
                                                        new float[] {0, 1, 0, 0, 0},
                                                        new float[] {0, 0, 1, 0, 0},
                                                        new float[] {0, 0, 0, .2f, 0},
                                                        new float[] {0, 0, 0, 0, 1}
                                                    };

                            ColorMatrix colorMatrix = new ColorMatrix(matrixItems);
                            att.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                            image.Dispose();
                            image = fimg;
                            g3.Dispose();
                            g4.Dispose();

                            // The image is saved as JPEG with the encoder's default quality.
                            // ToArray copies the whole stream regardless of its position.
                            MemoryStream memoryStream = new MemoryStream();
                            image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            image.Dispose();
                            newimage.Dispose();
                            image.Dispose();

                            return memoryStream.ToArray();
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Any decode or drawing failure, such as bytes that are not an image, yields null,
                // the same as a null input.
                return null;
            }
        
        }

        /// <summary>
        /// Removes a fixed set of punctuation and symbol characters while keeping letters, digits
        /// and spaces. For example, "12.345.678/0001-90" becomes "12345678000190" and "(11)
        /// 9999-0000" becomes "11 99990000".
        /// </summary>
        public static string removeFormatacao (string texto)
        {
            if (texto == null) return null;

            string textoTmp = texto.Replace(".", "");
            textoTmp = textoTmp.Replace("-", "");
            textoTmp = textoTmp.Replace("/", "");
            textoTmp = textoTmp.Replace("(", "");
            textoTmp = textoTmp.Replace(")", "");
            textoTmp = textoTmp.Replace("º", "");
            textoTmp = textoTmp.Replace("°", "");
            textoTmp = textoTmp.Replace("ª", "");
            textoTmp = textoTmp.Replace(",", "");
            textoTmp = textoTmp.Replace("'", "");
            textoTmp = textoTmp.Replace("~", "");
            textoTmp = textoTmp.Replace("`", "");
            textoTmp = textoTmp.Replace("´", "");
            textoTmp = textoTmp.Replace("|", "");
            textoTmp = textoTmp.Replace("\"", "");
            textoTmp = textoTmp.Replace("\u001F", "");

            return textoTmp;
        }


    }


    

}
