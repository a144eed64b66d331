/*
 * Adds a watermark to every page of an XPS document, or pulls the page text out of one, depending
 * on how many arguments are given. For watermarking, ToWatermark opens the input, lays out each
 * fixed page, and wraps it in a ContainerVisual. CreatePageMark then reads the XML definition and
 * adds text or image layers to that container. Each container is written to a new XPS package with
 * a print ticket sized to the page. With two arguments, ReadXpsFile instead gathers the Glyphs
 * text of the first document's pages and saves it through WriteTxt.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Xml;
using System.IO.Packaging;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Xps.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Xps;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Diagnostics;

namespace PDWatermark
{
    class Program
    {
        /// <summary>
        /// Re-reads the XML file on every call, so each page gets freshly parsed settings. It draws
        /// only when it reaches the Transparent value, using whatever Text, size, position and
        /// angle were read before it, so Transparent must be the last element. Orientation "P"
        /// selects the PX/PY anchor and any other value selects LX/LY. It always returns null; its
        /// output is the visuals it adds to _page.
        /// </summary>
        private static Visual CreatePageMark(ContainerVisual _page, string XmlFile, double width, double height, string Orientation)
        {
            XmlNodeReader reader = null;
            try
            {
                string sUsertag = "";
                string sWatermark = "";
                // Position, size and angle defaults of "0" apply when an element is missing, for
                // example placing the mark at the page origin with no rotation.
                string sTextSize = "0";
                string sPX = "0";
                string sPY = "0";
                string sLX = "0";
                string sLY = "0";
                string sTransparent = "0";
                string sTextAngle = "0";
                int iTransparent ;
                ImageSource src ;
                XmlDocument doc = new XmlDocument();
                doc.Load(XmlFile);
                reader = new XmlNodeReader(doc);
                //以下语句针对如下格式的XML
                //<Watermark>
                //  <Text>水印文字</Text>
                //  <TextSize>66</TextSize>
                //  <PX>507</PX>
                //  <PY>596</PY>
                //  <LX>257</LX>
                //  <LY>596</LY>
                //  <Transparent>50</Transparent>
                //  <TextAngle>45</TextAngle>
                //</Watermark>
                while (reader.Read())
                {
                    // The tag name is remembered until the next element starts, so the following
                    // text node is matched against the tag that encloses it.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        sUsertag = reader.Name;
                    }
                    else
                    {
                        if (reader.NodeType == XmlNodeType.Text)
                        {
                            // A new DrawingVisual is made for every text node, so each setting
                            // adds a layer to the page; only the one made at Transparent has
                            // content.
                            DrawingVisual drawingVisual = new DrawingVisual();
                            DrawingContext Context = drawingVisual.RenderOpen();
                            try
                            {

                                if (sUsertag == "Text")
                                {
                                    sWatermark = reader.Value;

                                }
                                else if (sUsertag == "TextSize")
                                {
                                    sTextSize = reader.Value;
                                }
                                else if (sUsertag == "PX")
                                {
                                    sPX = reader.Value;
                                }
                                else if (sUsertag == "PY")
                                {
                                    sPY = reader.Value;
                                }
                                else if (sUsertag == "LX")
                                {
                                    sLX = reader.Value;
                                }
                                else if (sUsertag == "LY")
                                {
                                    sLY = reader.Value;
                                }
                                else if (sUsertag == "TextAngle")
                                {
                                    sTextAngle = reader.Value;
                                }
                                else if (sUsertag == "Transparent")
                                {
                                    // A Text value carrying the image marker prefix names a
                                    // picture file, and the rest of the value is the file name.
                                    if (sWatermark.IndexOf("[图像水印]:")>=0)//执行图像水印
                                    {
                                        sWatermark = sWatermark.Replace("[图像水印]:", "");
                                        sWatermark = sWatermark.Replace("\r\n", "");
                                        sWatermark = sWatermark.Trim();

                                        Rect rect = new Rect();
                                        // The image is loaded from wwwroot\Files\Data under the
                                        // application's base directory, for example "logo.png" in
                                        // Text becomes BaseDirectory +
                                        // "wwwroot\Files\Data\logo.png".
                                        src =  new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "wwwroot\\Files\\Data\\" + sWatermark, UriKind.Absolute));
                                        if (Orientation == "P")//页面纵向
                                        {
                                            rect.X = Convert.ToDouble(sPX);
                                            rect.Y = Convert.ToDouble(sPY);
                                            // RotateTransform turns by TextAngle degrees about the
                                            // anchor point, so the mark pivots around its own
                                            // top-left corner rather than the page origin.
                                            Transform t = new RotateTransform(Convert.ToDouble(sTextAngle),Convert.ToDouble(sPX),Convert.ToDouble(sPY));
                                            Context.PushTransform(t);
                                        }
                                        else
                                        {
                                            rect.X = Convert.ToDouble(sLX);
                                            rect.Y = Convert.ToDouble(sLY);
                                            Transform t = new RotateTransform(Convert.ToDouble(sTextAngle), Convert.ToDouble(sLX), Convert.ToDouble(sLY));
                                            Context.PushTransform(t);
                                        }
                                        // The image keeps its own size in device-independent
                                        // units; the definition file has no width or height for
                                        // it.
                                        rect.Width = src.Width;
                                        rect.Height = src.Height;
                                        sTransparent = reader.Value;
                                        // Transparent is a percentage of transparency, turned into
                                        // opacity here: 50 gives 100-50=50 and an opacity of 0.5.
                                        // Convert.ToInt16 throws on non-numeric text, and the
                                        // exception reaches ToWatermark's catch.
                                        iTransparent = Convert.ToInt16(sTransparent);
                                        iTransparent = 100 - iTransparent;
                                        Context.PushOpacity(Convert.ToDouble(iTransparent / 100f));
                                        Context.DrawImage(src, rect);
                                    }
                                    else//执行文字水印
                                    {
                                        if (sWatermark.IndexOf("[Submit Time]") >= 0)
                                        {
                                            // The placeholder is replaced with the local time at
                                            // the moment each page is drawn, so pages can show
                                            // slightly different times.
                                            sWatermark = sWatermark.Replace("[Submit Time]", string.Format("{0:yyyy-MM-dd HH:mm:ss ffff}", DateTime.Now));
                                        }
                                        sTransparent = reader.Value;
                                        iTransparent = Convert.ToInt16(sTransparent);
                                        iTransparent = 100 - iTransparent;
                                        // Opacity goes into the brush's alpha instead of
                                        // PushOpacity: 50 transparency gives 50*2.55=127.5, which
                                        // Convert.ToByte rounds to even, giving 128. A Transparent
                                        // value above 100 makes the alpha negative, and
                                        // Convert.ToByte then throws an OverflowException.
                                        FormattedText formattedText = new FormattedText(sWatermark, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("黑体"), Convert.ToDouble(sTextSize), new SolidColorBrush(Color.FromArgb(Convert.ToByte(Math.Round(iTransparent * 2.55, 1)), 0, 0, 0)));

                                        if (Orientation == "P")//页面纵向
                                        {
                                            Transform t = new RotateTransform(Convert.ToDouble(sTextAngle), Convert.ToDouble(sPX), Convert.ToDouble(sPY));
                                            Context.PushTransform(t);
                                            // The Point is the top-left of the text, and it
                                            // matches the rotation centre, so the text rotates
                                            // about its starting corner.
                                            Context.DrawText(formattedText, new Point(Convert.ToDouble(sPX), Convert.ToDouble(sPY)));
                                        }
                                        else
                                        {
                                            Transform t = new RotateTransform(Convert.ToDouble(sTextAngle), Convert.ToDouble(sLX), Convert.ToDouble(sLY));
                                            Context.PushTransform(t);
                                            Context.DrawText(formattedText, new Point(Convert.ToDouble(sLX), Convert.ToDouble(sLY)));
                                        }

                                    }

                                }
                                // The layer is added after the page in the container, so it
                                // renders on top of the page content.
                                _page.Children.Add(drawingVisual);
                            }
                            finally
                            {
                                // Closing the context commits what was drawn into drawingVisual
                                // and ends the pushed transform and opacity; until then the visual
                                // has no content.
                                if (Context != null)
                                    ((IDisposable)Context).Dispose();
                            }
                        }
                    }
                }
            }
            finally
            {
                // The reader is closed even when parsing or drawing throws.
                if (reader != null)
                    reader.Close();
            }
            return null;
        }

        //输入文件名
        //输出文件名
        //水印定义文件
        private static string ToWatermark(string InputFilename, string OutputFilename, string XmlFile, string Orientation)
        {
            // Both are declared outside the try so the finally block can close them after a
            // failure.
            XpsDocument fileIn = null;
            Package pak = null;
            try
            {
                fileIn = new XpsDocument(InputFilename, System.IO.FileAccess.Read);
                FixedDocumentSequence fixedDocuments = fileIn.GetFixedDocumentSequence();
                // FileMode.Create overwrites an existing output file.
                pak = Package.Open(@OutputFilename, FileMode.Create, FileAccess.ReadWrite);
                XpsDocumentWriter xpsWriter = XpsDocument.CreateXpsDocumentWriter(new XpsDocument(pak));
                // A visuals collator lets every page be written into one output document between
                // BeginBatchWrite and EndBatchWrite.
                SerializerWriterCollator writer = xpsWriter.CreateVisualsCollator();
                writer.BeginBatchWrite();
                foreach (DocumentReference docRef in fixedDocuments.References)
                {
                    // Passing false loads each document and page synchronously, so the page exists
                    // before it is measured.
                    FixedDocument fdoc = docRef.GetDocument(false);
                    foreach (PageContent content in fdoc.Pages)
                    {
                        FixedPage page = content.GetPageRoot(false);
                        // Each page is laid out at its own size, so mixed page sizes stay as they
                        // are.
                        Size size = new Size(page.Width, page.Height);
                        // Measure and arrange the page 
                        page.Measure(size);
                        page.Arrange(new Rect(new System.Windows.Point(), size));
                        page.UpdateLayout();

                        // The page and its watermark layers share one container, and that
                        // container is what gets serialized.
                        ContainerVisual pageVisual = new ContainerVisual();
                        pageVisual.Children.Add(page);
                        //生成水印画面
                        CreatePageMark(pageVisual, XmlFile, page.Width, page.Height, Orientation);

                        //确定XPS的页面大小和页面方向
                        PrintTicket ticket = new System.Printing.PrintTicket();
                        // Ticket orientation comes from the page's measured shape, not from the
                        // Orientation argument, which only chooses the watermark anchor. For
                        // example, an 1122x793 page is written as Landscape.
                        ticket.PageMediaSize = new PageMediaSize(size.Width, size.Height);
                        if (size.Width > size.Height)
                        {
                            ticket.PageOrientation = PageOrientation.Landscape;
                        }
                        else
                        {
                            ticket.PageOrientation = PageOrientation.Portrait;
                        }
                        //将页面写入目标XPS文档
                        writer.Write(pageVisual, ticket);
                    }
                }
                // Ending the batch finishes the output document before the package is closed.
                writer.EndBatchWrite();
                pak.Close();
                fileIn.Close();

                // Success is reported as the string "OK", and a failure as the exception's
                // message, for Main to print.
                return "OK";
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // This catch returns the same thing as the general one below.
                return ex.Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // After an error the files are still open and are closed here; after a normal end
                // they are already closed, and closing them again does nothing.
                if (pak != null)
                    pak.Close();
                if (fileIn != null)
                    fileIn.Close();
            }

        }

        private static void WriteTxt(string path, string text)
        {
            // StreamWriter's default encoding is UTF-8.
            FileStream fs = new FileStream(path, FileMode.Create);         // 没有文件时新建文件，如果文件已存在就覆盖文件
            StreamWriter sw = new StreamWriter(fs);
            sw.Write(text);      // 写入信息
            sw.Flush();
            sw.Close();     // 关闭写入流
            fs.Close();     // 关闭文件
        }
        /// <summary>
        /// Returns the text it writes: for each page, the UnicodeString of every Glyphs element in
        /// document order, with a CRLF for every node named Path. Pages are joined with no
        /// separator.
        /// </summary>
        private static string ReadXpsFile(string fileName,string outFilename)
        {
            XpsDocument xpsDoc = new XpsDocument(fileName, System.IO.FileAccess.Read);
            var reader = xpsDoc.FixedDocumentSequenceReader;
            // An XPS file with no documents makes this index throw.
            var fixedDoc = reader.FixedDocuments[0];
            string textsAll = "";
            // The loop runs over the pages of the first document only.
            for (int i = 0; i < fixedDoc.FixedPages.Count; i++)
            {

                var page = fixedDoc.FixedPages[i];
                var texts = new StringBuilder();
                // The page markup is read as raw XML, so the text comes out in markup order, which
                // may differ from visual reading order.
                var xmlReader = page.XmlReader;
                if (xmlReader != null)
                {
                    while (xmlReader.Read())
                    {
                        // Path nodes stand in as line breaks between runs of text, for example
                        // between glyph runs separated by drawn lines.
                        if (xmlReader.Name == "Path")
                        {
                            texts.Append("\r\n");
                        }
                        if (xmlReader.Name == "Glyphs" &&
                            xmlReader.HasAttributes &&
                            xmlReader.GetAttribute("UnicodeString") != null)
                        {
                            texts.Append(xmlReader.GetAttribute("UnicodeString"));
                        }
                    }
                }
                // Page text is appended to a plain string, giving one continuous result for the
                // whole first document.
                textsAll += texts.ToString() ;
            }
            // The extracted text is saved to the output file before it is returned; Main does not
            // print it.
            WriteTxt(outFilename, textsAll);
            return textsAll;
        }

        /// <summary>
        /// WPF visuals and layout need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The stopwatch times the whole run, which is printed as milliseconds at the end.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            //参数：输入文件，输出文件，水印定义文，纸张方向
            // 两个参数时：输入文件，输出文本文件
            if (args.Length == 2)
                ReadXpsFile(args[0], args[1]);
            else
                Console.WriteLine(ToWatermark(args[0], args[1],args[2], args[3]));
            // Any argument count other than two goes to watermarking, which reads four arguments;
            // fewer than four make args[3] throw before the time is printed.
            sw.Stop();
            // A watermark run prints what ToWatermark returns, "OK" or the error's message, on the
            // line above; the elapsed milliseconds are always the last line.
            Console.WriteLine(sw.ElapsedMilliseconds.ToString());
        }
    }
}
