/*
 * Writes an element's opening tag, with optional attributes, and raises the writer's indent by
 * two. Dispose writes the closing tag and lowers the indent once, so nested using blocks produce
 * nested elements.
 */
using System;

namespace WelsaLor.Utilities {
	public class XmlDocumentElement : IDisposable {
		private XmlDocumentWriter writer;
		private string name;
		/// <summary>
		/// Guards against a second closing tag when Dispose is called again or the finalizer runs
		/// after it.
		/// </summary>
		private bool disposed;

		public XmlDocumentElement(XmlDocumentWriter writer, string name) : this(writer, name, "") {
		}

		public XmlDocumentElement(XmlDocumentWriter writer, string name, string attrs) {
			this.writer = writer;
			this.name = name;
			if (attrs != "") {
				attrs = " " + attrs;
			}
			writer.Write("<" + name + attrs + ">");
			writer.indent += 2;
		}

		public void Dispose() {
			if (!disposed) {
				writer.Write("</" + name + ">");
				writer.indent -= 2;
				disposed = true;
			}
		}

		~XmlDocumentElement() {
			Dispose();
		}
	}
}
