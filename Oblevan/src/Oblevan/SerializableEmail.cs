/*
 * Carries an email's fields and file attachments as a serializable data object. The constructor
 * starts with an empty attachment list, so callers can add to it straight away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Ionic.Zip;
using Ionic.Zlib;
using PdfSharpCore;


namespace Oblevan
{
    [Serializable]
    public class SerializableEmail
    {
        [Serializable]
        public class EmailAttachment
        {
            public string file;
            public string fileType;

            /// <summary>
            /// Stores the file reference and its type as given, with no checks.
            /// </summary>
            public EmailAttachment(string file, string fileType)
            {
                this.file = file;
                this.fileType = fileType;
            }
        }

        public List<EmailAttachment> attachments;
        public string customerID;
        public string subject;
        public string body;
        public ProductName fromProduct;
        public string toAddress;

        public SerializableEmail()
        {
            this.attachments = new List<EmailAttachment>();
        }
    }
}
