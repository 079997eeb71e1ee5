/*
 * JSON record of one file's name and its size as an Int32.
 */
using System;

namespace Solrovia.Peripheral.Website.Views.Json
{
    public class FileInfo
    {
        public String name;
        public Int32 size;
    }
}
