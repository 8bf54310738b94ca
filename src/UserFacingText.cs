/*
 * Turns failures into short Thai hints for end users, while developer builds get the raw text.
 * CatalogFailure picks a hint by exception type and hands any other InvalidOperationException text
 * to Message, which picks a hint by searching for known phrases and terms.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Net.Sockets;
namespace OaPlatform.Desktop;

/// End users must never see raw ADB/XML/toolchain internals. Developer builds keep full detail.
internal static class UserFacingText
{
    /// <summary>
    /// Switch arms are tried top to bottom, so the guarded InvalidOperationException arm must stay
    /// above the unguarded one or it would never match. Any other InvalidOperationException goes
    /// through Message and can still come back raw if no term matches.
    /// </summary>
    public static string CatalogFailure(Exception error)
    {
        if (BuildEdition.IsDeveloper) return error.Message;
        return error switch
        {
            // Phone readiness failures stay as friendly as the body-copy contract: no ADB/XML/UIA words.
            TimeoutException => "มือถือไม่ตอบสนองทันเวลา กรุณาปลดล็อกหน้าจอ เปิด LINE แล้วกดรีเฟรชอีกครั้ง",
            IOException => "อ่านหน้าจอมือถือไม่ได้ ตรวจสาย USB และการอนุญาตเชื่อมต่อ แล้วกดรีเฟรชอีกครั้ง",
            InvalidDataException or XmlException => "อ่านข้อมูลหน้าจอไม่ได้ กรุณาปลดล็อกมือถือ เปิดหน้า Chats แล้วกดรีเฟรชอีกครั้ง",
            // Ambiguous/missing UI targets: short action hint, never the raw "Target missing or ambiguous".
            InvalidOperationException oe when oe.Message.StartsWith("Target missing or ambiguous", StringComparison.Ordinal)
                => "พบปุ่มหรือรายการไม่ครบตามที่ต้องใช้ กรุณาเปิดหน้าแชทใน LINE ภาษาไทยหรืออังกฤษแล้วลองใหม่",
            InvalidOperationException oe => Message(oe.Message),
            _ => "เกิดข้อผิดพลาดขณะอ่านรายชื่อ กรุณาเปิดหน้า Chats แล้วลองใหม่",
        };
    }

    public static string Message(string message)
    {
        if (BuildEdition.IsDeveloper) return message;
        if (message.Contains("เวอร์ชัน LINE", StringComparison.Ordinal))
            return "LINE รุ่นนี้ยังไม่รองรับงานอัตโนมัติ · รองรับ LINE 26.15.1 / 26.16.0 ภาษาอังกฤษ กรุณาตรวจรุ่นบนมือถือ";
        if (message.Contains("ครบขั้นตอนที่กำหนดในโปรไฟล์", StringComparison.Ordinal))
            return "ทำงานครบแล้ว · ตรวจผลบนมือถืออีกครั้ง";
        // Checks run in order and the first hit wins, so "ADB profile missing" gets the connection
        // hint, not the profile one. These terms match ignoring case, so "adb" counts, and
        // "calibrat" covers both calibrate and calibration.
        if (new[] { "ADB", "scrcpy", "Platform Tools" }
            .Any(term => message.Contains(term, StringComparison.OrdinalIgnoreCase)))
            return "เชื่อมต่อมือถือไม่สำเร็จ · ตรวจสาย USB และอนุญาตการเชื่อมต่อบนมือถือ แล้วลองอีกครั้ง";
        if (new[] { "โปรไฟล์", "โฟลว์", "profile", "calibrat" }
            .Any(term => message.Contains(term, StringComparison.OrdinalIgnoreCase)))
            return "ยังไม่พร้อมทำงานอัตโนมัติ · กรุณาติดต่อผู้ดูแล ใช้ปุ่มควบคุมเองได้ระหว่างนี้";
        // Text that matches nothing passes through unchanged.
        return message;
    }
}
