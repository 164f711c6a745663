/*
 * Validated file error code with an English message per code. The constructor accepts only keys of
 * the ErrorCodes table (0 to 10) and throws for any other value. ToString returns the message for
 * the stored code.
 */
using System;
using System.Collections.Generic;

namespace RechnungsManager_V2.Models
{
    internal class FileErrorCode
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the table is filled when the
        /// constructor checks it.
        /// </summary>
        public Dictionary<int, string> ErrorCodes = new Dictionary<int, string>
        {
            {0, "No error" },
            {1, "File not found" },
            {2, "File is empty" },
            {3, "File is not a valid Excel file" },
            {4, "File is not a valid CSV file" },
            {5, "File is not a valid PDF file" },
            {6, "File is not a valid XML file" },
            {7, "File is not a valid JSON file" },
            {8, "File is not a valid TXT file" },
            {9, "File is not a valid DOCX file" },
            {10, "File is not a valid XLSX file" },
        };

        private int ErrorCode;

        public FileErrorCode(int errorCode)
        {
            if (ErrorCodes.ContainsKey(errorCode))
            {
                ErrorCode = errorCode;
            }
            else
            {
                throw new ArgumentException("Invalid error code");
            }
        }

        public int getErrorCode()
        {
            return ErrorCode;
        }

        public override string ToString()
        {
            // Returns the default type name only if the code has since been removed from the
            // public table.
            return ErrorCodes.TryGetValue(ErrorCode, out var text) ? text : base.ToString();
        }
    }
}
