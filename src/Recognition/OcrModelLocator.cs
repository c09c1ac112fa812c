namespace selvanex.App.Recognition;

/// <summary>原生 ONNX OCR 需要的四个模型文件的路径。</summary>
public sealed record OcrModelPaths(string Det, string Cls, string Rec, string Keys);

/// <summary>
/// 在若干根目录中查找中文 OCR 模型（检测、方向分类、中文识别与字典）。
/// </summary>
public static class OcrModelLocator
{
    /// <summary>文字检测模型文件名。</summary>
    public const string DetFileName = "ch_PP-OCRv5_mobile_det.onnx";
    /// <summary>文本行方向分类模型文件名。</summary>
    public const string ClsFileName = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    /// <summary>中文识别模型文件名。</summary>
    public const string ChineseRecFileName = "ch_PP-OCRv5_rec_mobile_infer.onnx";
    /// <summary>中文识别字典文件名。</summary>
    public const string ChineseKeysFileName = "ppocrv5_dict.txt";

    /// <summary>
    /// 搜索顺序：程序目录 models\ocr（手动放入）、%LOCALAPPDATA%\selvanex\models\ocr（下载目标）、
    /// 程序目录 models\v5（RapidOcrNet 包自带检测 / 分类模型的位置）。
    /// </summary>
    public static IReadOnlyList<string> GetDefaultSearchRoots(string appBaseDirectory, string localAppDataDirectory) =>
    [
        Path.Combine(appBaseDirectory, "models", "ocr"),
        Path.Combine(localAppDataDirectory, "selvanex", "models", "ocr"),
        Path.Combine(appBaseDirectory, "models", "v5"),
    ];

    /// <summary>每个文件取第一个含有它的根目录；任一文件缺失时返回 null。</summary>
    public static OcrModelPaths? Locate(IReadOnlyList<string> searchRoots)
    {
        // Each file is found independently. The recognition model can come from the download
        // directory while detection and classification come from models\v5.
        var det = Find(searchRoots, DetFileName);
        var cls = Find(searchRoots, ClsFileName);
        var rec = Find(searchRoots, ChineseRecFileName);
        var keys = Find(searchRoots, ChineseKeysFileName);
        // All four are required. A null here makes NativeOnnxOcrService report the engine as
        // unavailable.
        return det != null && cls != null && rec != null && keys != null
            ? new OcrModelPaths(det, cls, rec, keys)
            : null;
    }

    /// <summary>
    /// The first root in order wins, so a file placed in models\ocr shadows a downloaded one.
    /// </summary>
    private static string? Find(IReadOnlyList<string> roots, string fileName) =>
        roots.Select(root => Path.Combine(root, fileName)).FirstOrDefault(File.Exists);
}
