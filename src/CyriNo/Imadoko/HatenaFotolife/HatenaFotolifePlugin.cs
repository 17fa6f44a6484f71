/*
 * Uploads one picture as a Base64 Atom entry to a fixed post URI and turns the server's reply into
 * an UploadResult. PostPicture reads the whole file, builds the entry and hands it to a new Atom
 * instance, along with the user and password from the plugin settings. It then pumps Windows
 * messages until the asynchronous post completes. Meanwhile the PostFinished handler stores the
 * reply in the response field, which PostPicture reads afterwards. On 201 Created it looks for an
 * alternate link and, if that is an absolute http or https URL, returns an HTML page that
 * redirects there.
 */
using System;
using CyriNo.Imadoko.Plugins;
using System.IO;
using System.Net;

namespace CyriNo.Imadoko.HatenaFotolife
{
    /// <summary>
    /// はてなフォトライフに画像を投稿するプラグインを実装したクラスです。
    /// </summary>
    [Plugin("はてなフォトライフ", "1.0")]
    public class HatenaFotolifePlugin : PluginBase
    {
        /// <summary>
        /// This URI does not start with the special prefix checked in Atom.CreateAtomRequest, so
        /// posts get the standard WSSE header and an unchanged entry.
        /// </summary>
        private const string PostUri = "http://f.hatena.ne.jp/atom/post";

        /// <summary>
        /// <see cref="HatenaFotolifePlugin"/> クラスの新しいインスタンスを初期化します。
        /// </summary>
        public HatenaFotolifePlugin()
        {
                
        }

        /// <summary>
        /// 投稿先となる URI を取得します。
        /// </summary>
        /// <value>投稿先となる URI を表すインスタンス。</value>
        public override Uri TargetUri
        {
            get { return new Uri(PostUri); }
        }

        /// <summary>
        /// 独自の設定を行うためのコントロールのインスタンスを作成して返します。
        /// </summary>
        /// <returns>新しく作成した <see cref="PluginSettingControl"/> クラスのインスタンス。</returns>
        protected override PluginSettingControl CreateSettingControlInstance()
        {
            return new HatenaFotolifeSettingControl();
        }

        /// <summary>
        /// 指定された緯度・経度の位置情報を投稿します。
        /// </summary>
        /// <param name="latitude">投稿する緯度。ダブル クォーテーション文字で囲まれた浮動小数点数の形式。</param>
        /// <param name="longitude">投稿する経度。ダブル クォーテーション文字で囲まれた浮動小数点数の形式。</param>
        /// <returns>投稿の結果を表す <see cref="UploadResult"/> 構造体のインスタンス。</returns>
        public override UploadResult PostLocation(string latitude, string longitude)
        {
            // No request is sent. The result carries the true flag and an HTML notice that
            // location-only upload is not supported.
            return new UploadResult(true, "<html><body>位置情報のみのアップロードには対応していません。</body></html>");
        }

        /// <summary>
        /// 指定されたファイルをアップロードします。
        /// </summary>
        /// <param name="filePath">アップロードするファイルへのパス。</param>
        /// <param name="comment">画像につけるコメント。</param>
        /// <param name="latitude">画像につける緯度。ダブル クォーテーション文字で囲まれた浮動小数点数の形式。</param>
        /// <param name="longitude">画像につける経度。ダブル クォーテーション文字で囲まれた浮動小数点数の形式。</param>
        /// <param name="additionalSwitch">アップロードの設定。</param>
        /// <returns>アップロードの結果を表す <see cref="UploadResult"/> クラスのインスタンス。</returns>
        /// <exception cref="IOException">ファイルの入出力エラー</exception>
        public override UploadResult PostPicture(string filePath, string comment, string latitude, string longitude, bool[] additionalSwitch)
        {
            string base64Picture = null;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The whole file is held in memory, and Base64 grows it by a third, so 3,000 bytes
                // become 4,000 characters.
                byte[] pict = new byte[fs.Length];
                fs.Read(pict, 0, (int) fs.Length);
                base64Picture = Convert.ToBase64String(pict);
            }
            if (base64Picture == null)
            {
                return new UploadResult(false, "ファイルの読み込みに失敗しました。");
            }

            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities so the
            // comment cannot break the XML. A null comment yields an empty title.
            xmlDocument.LoadXml(
                "<entry xmlns=\"http://purl.org/atom/ns#\">" +
                    "<title>" + System.Security.SecurityElement.Escape(comment) + "</title>" +
                    "<content mode=\"base64\" type=\"image/jpeg\">" + base64Picture + "</content>" +
                "</entry>"
                );

            AtomPhotoUploader.Atom atom = new AtomPhotoUploader.Atom(PostUri);
			atom.PostFinished += new AtomPhotoUploader.PostFinishedDelegate(atom_PostFinished);
			// A response left from an earlier post must not stand for this one.
			response = null;

			// The keys "User" and "Pass" match the ones HatenaFotolifeSettingControl stores. If
			// either value is empty, Post returns null and the method fails just below.
			IAsyncResult result = atom.Post(xmlDocument, base.SettingList["User"], base.SettingList["Pass"], new object());
            if (result == null)
            {
                return new UploadResult(false, "同期処理が開始できませんでした。");
            }
            // DoEvents keeps the UI responsive while waiting. Because of the one-second sleep,
            // completion is noticed up to a second late.
            while (!result.IsCompleted)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(1000);
            }

            // The handler never ran if no HTTP response came back, for example on a connection
            // failure, so this returns failure with an empty message.
            if (response != null)
            {
                // Only 201 Created counts as success; any other status, 200 included, fails.
                if (response.HTTPStatusCode == System.Net.HttpStatusCode.Created)
                {
                    // リダイレクト先 URL が与えられている場合は、その URI へリダイレクトします。
                    string redirectUrl = null;
                    // Scans the reply for the first unprefixed link element that has
                    // rel="alternate" and an href, in either attribute order. A rel with any other
                    // value ends the attribute walk for that element.
                    while (response.ResponseXml.Read())
                    {
                        if (response.ResponseXml.NodeType == System.Xml.XmlNodeType.Element && response.ResponseXml.Name == "link" && response.ResponseXml.HasAttributes)
                        {
                            bool isAlternate = false;
                            string hrefValue = null;
                            while (response.ResponseXml.MoveToNextAttribute())
                            {
                                if (response.ResponseXml.Name == "rel")
                                {
                                    if (response.ResponseXml.Value != "alternate")
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        isAlternate = true;
                                    }
                                }
                                else if (response.ResponseXml.Name == "href")
                                {
                                    hrefValue = response.ResponseXml.Value;
                                }
                                if (isAlternate && hrefValue != null)
                                {
                                    redirectUrl = hrefValue;
                                    break;
                                }
                            }
                            if (redirectUrl != null)
                            {
                                break;
                            }
                        }
                    }

                    Uri redirectUri;
                    // Anything but an absolute http or https URL, such as a relative path or
                    // another scheme, is dropped.
                    if (redirectUrl != null &&
                        !(Uri.TryCreate(redirectUrl, UriKind.Absolute, out redirectUri) &&
                          (redirectUri.Scheme == Uri.UriSchemeHttp || redirectUri.Scheme == Uri.UriSchemeHttps)))
                    {
                        redirectUrl = null;
                    }

                    string returnString;
                    if (redirectUrl != null)
                    {
                        // Encoding keeps quotes and ampersands in the URL from breaking the
                        // attribute values, so "a&b" becomes "a&amp;b".
                        string encodedUrl = WebUtility.HtmlEncode(redirectUrl);
                        returnString =
                            "<html><head><meta http-equiv=\"Refresh\" content=\"0; URL=" + encodedUrl + "\"></head>" +
                            "<body><a href=\"" + encodedUrl + "\">リダイレクトしない場合</a></body></html>";
                    }
                    else
                    {
                        // Success with an empty body when the reply had no usable link.
                        returnString = string.Empty;
                    }
                    return new UploadResult(true, returnString);
                }
                else
                {
                    return new UploadResult(false, "アップロードに失敗しました。");
                }
            }
            else
            {
                return new UploadResult(false, string.Empty);
            }
        }

        /// <summary>
        /// Written by atom_PostFinished and read by PostPicture after its wait loop; it is reset
        /// before each post.
        /// </summary>
        private AtomPhotoUploader.AtomResponse response = null;
        private void atom_PostFinished(AtomPhotoUploader.AtomResponse response)
        {
            this.response = response;
        }
    }
}
