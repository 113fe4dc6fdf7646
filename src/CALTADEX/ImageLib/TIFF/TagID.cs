namespace CALTADEX.ImageLib.TIFF {
    /// <summary>
    /// Tiff tag numbers the reader uses: the baseline tags, the ones the tag list prints by name, and
    /// the private calibration and hash tags.
    /// </summary>
    public enum TagID : uint {
        NewSubfileType = 254,
        ImageWidth = 256,
        ImageLength = 257,
        BitsPerSample = 258,
        Compression = 259,
        PhotometricInterpretation = 262,
        ImageDescription = 270,
        StripOffsets = 273,
        SamplesPerPixel = 277,
        RowsPerStrip = 278,
        StripByteCounts = 279,
        XResolution = 282,
        YResolution = 283,
        PlanarConfiguration = 284,
        ResolutionUnit = 296,
        Software = 305,
        DateTime = 306,
        Predictor = 317,
        ExtraSamples = 338,
        SampleFormat = 339,
        XMP = 700,
        ExifVersion = 36864,
        XPTitle = 40091,
        XPComment = 40092,
        XPAuthor = 40093,
        XPKeywords = 40094,
        XPSubject = 40095,
        /// <summary>CalibrationInfo XML written by the calibration kit (apply-calibration writes 50500).</summary>
        TL_CALIBRATION_2019 = 50500,
        /// <summary>
        /// Melanie OD calibration, a tag number from the private range (65000-65535), away from the
        /// hash tag.
        /// </summary>
        MelanieOD = 65010,
        /// <summary>HMAC of the file (see MimeraHash).</summary>
        MimeraHash = 65280,
    }
}
