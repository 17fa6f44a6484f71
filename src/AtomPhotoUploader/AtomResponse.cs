/*
 * Holds one Atom post's HTTP status, buffered reply XML and caller data.
 */
using System.Xml;
using System.Net;

namespace AtomPhotoUploader
{
	public class AtomResponse
	{
		public HttpStatusCode HTTPStatusCode;
		public string HTTPStatus;
		public XmlReader ResponseXml;
		public object UserData;
	}
}
