/*
 * Supplies the UI and notice texts in two languages from one fixed table. Each lookup re-reads the
 * game's selected language and picks one of a key's two texts. Keys absent from the table come
 * back as the key itself instead of failing. Fmt layers string.Format over the same lookup to fill
 * numbered placeholders with live values.
 */
using System.Collections.Generic;

namespace LagWatch;

// Two languages only: Korean and everything else as English.
internal static class Strings
{
    /// <summary>
    /// Read on every call rather than cached, so a change of game language affects the very next
    /// lookup. Any exception from the localization call yields false, and therefore English.
    /// </summary>
    internal static bool Korean
    {
        get
        {
            // Only the exact name "Korean" selects the first text. A null Localization.instance
            // also falls back to English.
            try { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean"; }
            catch { return false; }
        }
    }

    internal static string Get(string key)
    {
        // Index 0 holds the Korean text and index 1 the English text. An unknown key returns the
        // key string unchanged, so a missing entry shows up on screen as its key name.
        return T.TryGetValue(key, out string[] v) ? v[Korean ? 0 : 1] : key;
    }

    /// <summary>
    /// The chosen text serves as the format string. Fmt("summary", 5, 2, 1) gives "OK 5  Caution 2
    /// Critical 1" in English. Placeholders need not appear in order: "memDone" shows {4} first,
    /// yet the seconds value is still the fifth argument. "detail" needs thirteen arguments, {0}
    /// through {12}, and string.Format throws FormatException when fewer are passed. For an unknown
    /// key, the returned key name has no braces, so the arguments are simply ignored.
    /// </summary>
    internal static string Fmt(string key, params object[] args) => string.Format(Get(key), args);

    /// <summary>
    /// The indexer-style initializer assigns through the dictionary's setter, so a repeated key
    /// silently replaces the earlier pair instead of throwing. Every array holds exactly two texts,
    /// Korean first. Both texts of a key get the same Fmt arguments, so they must use the same
    /// placeholder numbers. A placeholder present in only one language would make formatting fail
    /// in that language alone. Texts used through Fmt would need doubled braces to show a literal
    /// brace. Embedded "\n" breaks lines in the displayed text. "modsMore" starts with a space
    /// because it is meant to follow other text directly.
    /// </summary>
    private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
    {
        ["title"]      = new[] { "서버 랙 모니터", "Server Lag Monitor" },
        ["colPlayer"]  = new[] { "접속자", "Player" },
        ["colPing"]    = new[] { "핑", "Ping" },
        ["colFps"]     = new[] { "FPS", "FPS" },
        ["colObjects"] = new[] { "소유 오브젝트", "Owned obj." },
        ["colQueue"]   = new[] { "송신 대기", "Send queue" },
        ["colTraffic"] = new[] { "트래픽", "Traffic" },
        ["colMods"]    = new[] { "모드", "Mods" },
        ["colStatus"]  = new[] { "상태", "Status" },
        ["stOk"]       = new[] { "정상", "OK" },
        ["stWarn"]     = new[] { "주의", "Caution" },
        ["stBad"]      = new[] { "위험", "Critical" },
        ["summary"]    = new[] { "정상 {0}  주의 {1}  위험 {2}", "OK {0}  Caution {1}  Critical {2}" },
        ["btnSend"]    = new[] { "안내 보내기", "Send notice" },
        ["btnSending"] = new[] { "전송 중", "Sending" },
        ["btnSent"]    = new[] { "전송됨", "Sent" },
        ["btnCooldown"] = new[] { "잠시 후", "Wait" },
        ["btnNoMod"]   = new[] { "모드 없음", "No mod" },
        ["autoOn"]     = new[] { "자동 경고: 켜짐", "Auto warn: ON" },
        ["autoOff"]    = new[] { "자동 경고: 꺼짐", "Auto warn: OFF" },
        ["close"]      = new[] { "닫기", "Close" },
        ["hint"]       = new[] { "ESC 또는 단축키로 닫기. 행을 클릭하면 상세 정보가 표시됩니다.",
                                 "Press ESC or the hotkey to close. Click a row for details." },
        ["empty"]      = new[] { "접속자 정보를 기다리는 중입니다. 서버에 LagWatch 모드가 설치되어 있어야 합니다.",
                                 "Waiting for data. The server must have LagWatch installed." },
        ["adminOnly"]  = new[] { "LagWatch 패널은 관리자 전용입니다.", "The LagWatch panel is admin only." },
        ["detailEmpty"] = new[] { "접속자를 선택하세요.", "Select a player." },
        ["detail"]     = new[] { "{0} - {1}\n핑 평균 {2}ms / 최대 {3}ms   소유 오브젝트 {4}개   송신 대기 {5}KB   트래픽 {6}KB/s\nFPS 평균 {7} / 최저 {8}   설치 모드 {9}개\n상위 오브젝트: {10}\n모드: {11}\n아이템 출처: {12}",
                                 "{0} - {1}\nPing avg {2}ms / max {3}ms   Owned objects {4}   Send queue {5}KB   Traffic {6}KB/s\nFPS avg {7} / min {8}   Mods {9}\nTop objects: {10}\nMods: {11}\nItem origin: {12}" },
        ["itemsNone"]     = new[] { "확인 불가", "unavailable" },
        ["itemsClean"]    = new[] { "다른 월드 아이템 없음", "no other-world items" },
        ["itemsForeign"]  = new[] { "다른 월드 아이템 {0}개 ({1})", "{0} other-world item(s) ({1})" },
        ["itemsUnverified"] = new[] { "미확인 {0}개", "unverified {0}" },
        ["notReported"]   = new[] { "미보고(클라이언트에 모드 없음)", "not reported (client lacks the mod)" },
        ["modsMore"]   = new[] { " 외 {0}개", " +{0} more" },
        ["srvGood"]    = new[] { "좋음", "Good" },
        ["srvFair"]    = new[] { "보통", "Fair" },
        ["srvBad"]     = new[] { "힘듦", "Struggling" },
        ["srvState"]   = new[] { "서버 상태", "Server" },
        ["srvPing"]    = new[] { "내 핑", "My ping" },
        ["srvFrame"]   = new[] { "프레임 평균/최대", "Frame avg/max" },
        ["srvHitch"]   = new[] { "프레임 평균/최대 (끊김 {0})", "Frame avg/max (hitches {0})" },
        ["srvCpu"]     = new[] { "CPU (코어1=100)", "CPU (1 core=100)" },
        ["srvMem"]     = new[] { "메모리", "Memory" },
        ["srvPlayers"] = new[] { "접속자", "Players" },
        ["srvObjects"] = new[] { "전체 오브젝트", "All objects" },
        ["srvTraffic"] = new[] { "트래픽 송/수", "Traffic out/in" },
        ["srvUptime"]  = new[] { "가동 시간", "Uptime" },
        ["srvHost"]    = new[] { "호스트", "host" },
        ["srvBw"]      = new[] { "송신한도 {0}KB/s", "Send cap {0}KB/s" },
        ["srvBwShort"] = new[] { "송신 한도 사용", "Send cap use" },
        ["btnClear"]   = new[] { "서버 클리어", "Server clear" },
        ["btnMemory"]  = new[] { "메모리 정리", "Free memory" },
        ["dlgOk"]      = new[] { "확인", "OK" },
        ["dlgRun"]     = new[] { "실행", "Run" },
        ["dlgCancel"]  = new[] { "취소", "Cancel" },
        ["dlgWorking"] = new[] { "서버에 요청하는 중입니다...", "Asking the server..." },
        ["clearNotice"] = new[] { "안정적인 서버 운영을 위해 필드의 아이템 {0}개, 몬스터 {1}마리를 지웁니다.",
                "For stable server operation, {0} items and {1} monsters in the field will be cleared." },
        ["clearPreview"] = new[] { "안정적인 서버 운영을 위해 필드의 아이템 {0}개, 몬스터 {1}마리를 지웁니다.\n(임시 이펙트/잔해 {2}개 포함. 플레이어가 지은 건축물, 상자, 무덤, 길들인 동물은 지우지 않습니다. 되돌릴 수 없습니다.)\n\n실행할까요?",
                "For stable server operation, {0} items and {1} monsters in the field will be cleared.\n(Includes {2} temporary effects/debris. Player-built pieces, containers, tombstones and tamed animals are never removed. This cannot be undone.)\n\nRun it?" },
        ["clearNone"]  = new[] { "지울 대상이 없습니다.", "Nothing to clear." },
        ["clearDone"]  = new[] { "서버 클리어 완료: 아이템 {0}개, 몬스터 {1}마리, 잔해 {2}개를 지웠습니다.",
                "Server clear finished: removed {0} items, {1} monsters and {2} debris objects." },
        ["clearExpired"] = new[] { "확인 시간이 지났습니다. 다시 시도해 주세요.", "The confirmation expired. Please try again." },
        ["clearBusy"]    = new[] { "방금 실행했거나 다른 정리가 진행 중입니다. 잠시 후 다시 시도해 주세요.",
                "A cleanup just ran or is still running. Please try again shortly." },
        ["clearDisabled"] = new[] { "서버 컨피그(Maintenance.AllowServerClear)에서 서버 클리어가 꺼져 있습니다.",
                "Server clear is turned off in the server config (Maintenance.AllowServerClear)." },
        ["memConfirm"] = new[] { "서버 메모리를 정리합니다.\n- LagWatch 에러 기록 비우기\n- 사용하지 않는 에셋 해제\n- GC(가비지 컬렉션) 실행\n\n서버가 1~2초 멈출 수 있습니다. 실행할까요?",
                "This frees server memory.\n- Clear LagWatch's error records\n- Unload unused assets\n- Run garbage collection\n\nThe server may stall for a second or two. Run it?" },
        ["memDone"]    = new[] { "메모리 정리 완료 ({4}초)\n프로세스 메모리: {0}MB -> {1}MB\n관리 힙(GC): {2}MB -> {3}MB\n\n※ 프로세스 메모리는 OS로 바로 반환되지 않아 줄지 않을 수 있습니다.",
                "Memory cleanup finished ({4}s)\nProcess memory: {0}MB -> {1}MB\nManaged heap (GC): {2}MB -> {3}MB\n\nNote: process memory is not always returned to the OS right away, so it may not shrink." },
        ["noticeHead"] = new[] { "[서버 관리자] 현재 접속 상태가 서버 랙을 유발하고 있습니다.\n게임을 종료하고 아래 내용을 조치한 뒤 다시 접속해 주세요.",
                "[Server admin] Your connection is causing lag on the server.\nPlease quit the game, fix the items below, and rejoin." },
        ["noticeGeneric"] = new[] { "[서버 관리자] 서버 안정성을 위해 안내드립니다.\n게임을 종료한 뒤 PC/네트워크 상태를 확인하고\n다시 접속해 주세요.",
                "[Server admin] For server stability,\nplease quit the game, check your PC/network, and rejoin." },
        ["hintPing"]   = new[] { "- 핑 {0}ms: 네트워크가 불안정합니다.\n  다운로드/스트리밍/VPN을 끄고 가능하면 유선으로 연결하세요.",
                "- Ping {0}ms: your network is unstable.\n  Stop downloads/streaming/VPN and use a wired connection if possible." },
        ["hintZdo"]    = new[] { "- 소유 오브젝트 {0}개: 주변의 몬스터/드랍/건축물이 너무 많습니다.\n  정리한 뒤 접속하세요.",
                "- {0} owned objects: too many monsters/drops/pieces near you.\n  Clean them up before rejoining." },
        ["hintFps"]    = new[] { "- FPS {0}: PC 성능이 낮아 서버와 동기화가 지연됩니다.\n  그래픽 옵션과 설치한 모드 수를 줄이세요.",
                "- FPS {0}: low performance delays sync with the server.\n  Lower graphics settings and reduce installed mods." },
        ["hintQueue"]  = new[] { "- 송신 대기 {0}KB: 서버가 보낸 데이터를 제때 받지 못하고 있습니다.\n  회선 속도와 방화벽/보안 프로그램을 확인하세요.",
                "- Send queue {0}KB: you are not receiving server data in time.\n  Check your line speed and firewall/security software." },
        ["hintTraffic"] = new[] { "- 트래픽 {0}KB/s: 통신량이 많습니다.\n  대역폭을 쓰는 다른 프로그램을 종료하세요.",
                "- Traffic {0}KB/s: heavy network usage.\n  Close other programs using bandwidth." },
    };
}
