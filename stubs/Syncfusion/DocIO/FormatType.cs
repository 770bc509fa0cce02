// Stands in for Syncfusion's library (Syncfusion.DocIO): the file formats the callers name. Only
// .docx is read and written; Automatic reads a .docx too.
namespace Syncfusion.DocIO;

public enum FormatType { Automatic, Docx }
