namespace Universal.Common
{
    using System;

    public static class PathHelper
    {
        /// <summary>
        /// Removes path escaping.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns></returns>
        public static string RemoveEscaping( Uri uri )
        {
            // Null is rejected here rather than surfacing later as a NullReferenceException from
            // LocalPath.
            if( uri == null )
                throw new ArgumentNullException( "uri" );

            string localPath = uri.LocalPath;
            localPath = localPath.Replace( "%20", " " ); // Can't use "Uri.UnescapeDataString", because that function unescapes ALL characters
            return localPath;
        }
    }
}
