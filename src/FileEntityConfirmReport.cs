/*
 * Per-file entry of the confirmation payload: the file hash and the segment ids of its parts, in
 * part order.
 */
namespace Uploader
{
    [System.Serializable]
    class FileEntityConfirmReport
    {
        public string sha256;
        public long[] segments;

        public bool SameStateIgnoreShaValues(object obj)
        {
            var report = obj as FileEntityConfirmReport;
            if (report == null)
            {
                return false;
            }

            if (this.sha256 != report.sha256)
                return false;

            if (this.segments.Length != report.segments.Length)
                return false;

            for (var i = 0; i < this.segments.Length; ++i)
            {
                // At each index, two positive ids pass whatever their values, and a non-positive
                // id passes only if both sides are 0; for example, [5, 0] vs [9, 0] gives true,
                // and [5, 0] vs [5, 3] gives false.
                if (this.segments[i] <= 0 || report.segments[i] <= 0)
                    if (this.segments[i] != 0 || report.segments[i] != 0)
                        return false;
            }

            return true;
        }

        public bool IsEmpty()
        {
            return this.sha256 == "" && this.segments.Length == 0;
        }
    }
}
