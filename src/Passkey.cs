/*
 * Builds WebAuthn requests from query-string parameters and runs them through the Windows
 * webauthn.dll, returning each result as a one-line JSON string. Parse or ParseGet turns a query
 * into a parameter dictionary, or into null when a required key is missing, the origin is not
 * https on the rpId's host or a subdomain of it, or a base64url value fails to decode. Create and
 * Sign then consume that dictionary. Both marshal managed data into native structs and keep arrays
 * pinned and HGlobal blocks alive until the native call returns. A finally block releases all of
 * them, together with the result the platform allocated, and failures come back in the same JSON
 * shape with ok=false and a short error code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

// The bridge's native passkeys, through the Windows WebAuthn API: registering a key
// (Create) and signing in with one (Sign).
internal static class Passkey
{
    /// <summary>
    /// Bits of Attestation.dwUsedTransport; Create turns each set bit into a transport name.
    /// </summary>
    private const uint TransportUsb = 0x00000001u;
    private const uint TransportNfc = 0x00000002u;
    private const uint TransportBle = 0x00000004u;
    private const uint TransportInternal = 0x00000010u;
    private const uint TransportHybrid = 0x00000020u;

    /// <summary>
    /// Erzeugt einen Passkey an diesem Rechner. Gibt eine JSON-Zeile zurück:
    /// { type=passkey, ok, clientDataJSON, attestationObject, transports } bzw.
    /// { type=passkey, ok=false, error }.
    /// </summary>
    public static string Create(IntPtr hWnd, Dictionary<string, string> o)
    {
        // The version probe is wrapped on its own so that a missing webauthn.dll, which makes the
        // DllImport throw on first call, reports unsupported instead of failed.
        try
        {
            if (WebAuthNGetApiVersionNumber() < 1)
            {
                return Error("unsupported");
            }
        }
        catch (Exception)
        {
            return Error("unsupported");
        }

        // Every pinned array and HGlobal block is recorded here so the finally block can release
        // them all, whichever step throws.
        List<GCHandle> pinned = new List<GCHandle>();
        List<IntPtr> hgPtrs = new List<IntPtr>();
        // Stays Zero until the platform hands back an attestation; the finally block frees it only
        // if set.
        IntPtr attestationPtr = IntPtr.Zero;
        try
        {
            // One native copy of the credential type string is shared by every CoseParam and every
            // exclude Credential, so it must outlive the native call.
            IntPtr credentialType = Marshal.StringToHGlobalUni("public-key");
            hgPtrs.Add(credentialType);

            // Parse has already checked that userId decodes; pinning keeps the GC from moving the
            // array while UserInfo.pbId points into it.
            byte[] userId = FromBase64Url(o["userId"]);
            GCHandle userIdPin = GCHandle.Alloc(userId, GCHandleType.Pinned);
            pinned.Add(userIdPin);

            List<int> algs = new List<int>();
            string algList;
            // Unparseable entries are skipped, so "-7,x,-257" yields [-7, -257]; without an algs
            // key the list "-7,-257" is used, and if nothing parses, -7 alone is sent.
            foreach (string s in (o.TryGetValue("algs", out algList) ? algList : "-7,-257").Split(','))
            {
                int t;
                if (int.TryParse(s.Trim(), out t))
                {
                    algs.Add(t);
                }
            }
            if (algs.Count == 0)
            {
                algs.Add(-7);
            }
            // The CoseParam structs lie back to back in one native block, each at offset i *
            // coseParamSize, forming the array the native side walks using cCredentialParameters.
            int coseParamSize = Marshal.SizeOf(typeof(CoseParam));
            IntPtr coseHG = Marshal.AllocHGlobal(coseParamSize * algs.Count);
            hgPtrs.Add(coseHG);
            for (int i = 0; i < algs.Count; i++)
            {
                CoseParam cp = new CoseParam();
                cp.dwVersion = 1;
                cp.pwszCredentialType = credentialType;
                cp.lAlg = algs[i];
                Marshal.StructureToPtr(cp, coseHG + i * coseParamSize, false);
            }

            // The client data JSON is built here; the platform hashes these exact bytes with the
            // algorithm named in cd.pwszHashAlgId, and the same bytes are returned as
            // clientDataJSON so the verifier can recompute that hash.
            string clientData = "{\"type\":\"webauthn.create\",\"challenge\":\"" + o["challenge"]
                + "\",\"origin\":\"" + JsonEscape(o["origin"]) + "\",\"crossOrigin\":false}";
            byte[] clientDataBytes = Encoding.UTF8.GetBytes(clientData);
            GCHandle cdPin = GCHandle.Alloc(clientDataBytes, GCHandleType.Pinned);
            pinned.Add(cdPin);

            // Entries that decode to nothing or fail to decode are dropped; for example "AAAA,,!!"
            // leaves a single three-byte id.
            List<byte[]> excludes = new List<byte[]>();
            string exclude;
            if (o.TryGetValue("exclude", out exclude))
            {
                foreach (string s in exclude.Split(','))
                {
                    byte[] ex = FromBase64Url(s.Trim());
                    if (ex != null && ex.Length > 0)
                    {
                        excludes.Add(ex);
                    }
                }
            }
            int credSize = Marshal.SizeOf(typeof(Credential));
            // With no excludes no block is allocated, and the list goes out as count 0 with a null
            // pointer.
            IntPtr credHG = excludes.Count == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(credSize * excludes.Count);
            if (credHG != IntPtr.Zero)
            {
                hgPtrs.Add(credHG);
            }
            for (int i = 0; i < excludes.Count; i++)
            {
                // Each id array stays pinned until finally, because the native Credential stores
                // only its address.
                GCHandle idPin = GCHandle.Alloc(excludes[i], GCHandleType.Pinned);
                pinned.Add(idPin);
                Credential c = new Credential();
                c.dwVersion = 1;
                c.cbId = (uint)excludes[i].Length;
                c.pbId = idPin.AddrOfPinnedObject();
                c.pwszCredentialType = credentialType;
                Marshal.StructureToPtr(c, credHG + i * credSize, false);
            }

            RpInfo rp = new RpInfo();
            rp.dwVersion = 1;
            rp.pwszId = o["rpId"];
            // Get also falls back when rpName is present but empty, so the rpId then doubles as
            // the display name.
            rp.pwszName = Get(o, "rpName", o["rpId"]);

            UserInfo ui = new UserInfo();
            ui.dwVersion = 1;
            ui.cbId = (uint)userId.Length;
            ui.pbId = userIdPin.AddrOfPinnedObject();
            ui.pwszName = o["userName"];
            ui.pwszDisplayName = Get(o, "displayName", o["userName"]);

            CoseParams cose = new CoseParams();
            cose.cCredentialParameters = (uint)algs.Count;
            cose.pCredentialParameters = coseHG;

            ClientData cd = new ClientData();
            cd.dwVersion = 1;
            cd.cbClientDataJSON = (uint)clientDataBytes.Length;
            cd.pbClientDataJSON = cdPin.AddrOfPinnedObject();
            cd.pwszHashAlgId = "SHA-256";

            int timeout;
            // Values that do not parse or lie below 10 seconds fall back to 120000 ms; "5000"
            // becomes 120000 while "30000" is kept.
            if (!int.TryParse(Get(o, "timeout", "120000"), out timeout) || timeout < 10000)
            {
                timeout = 120000;
            }

            MakeOptions opts = new MakeOptions();
            // The native side reads the struct according to dwVersion; fields left unset here stay
            // zero or null.
            opts.dwVersion = 3;
            opts.dwTimeoutMilliseconds = (uint)timeout;
            opts.CredentialList.count = (uint)excludes.Count;
            opts.CredentialList.items = credHG;
            opts.dwAuthenticatorAttachment = 0; // ANY — der Client entscheidet selbst
            opts.bRequireResidentKey = 1; // auffindbarer Schlüssel
            // Unknown uv texts map to required, and unknown attestation texts map to 1, the same
            // as none (see Uv and Conveyance).
            opts.dwUserVerificationRequirement = Uv(Get(o, "uv", "required"));
            opts.dwAttestationConveyancePreference = Conveyance(Get(o, "attestation", "none"));

            // Blocks while the platform shows its UI on top of hWnd; on success attestationPtr
            // points to platform-owned memory that only WebAuthNFreeCredentialAttestation may
            // release.
            int hr = WebAuthNAuthenticatorMakeCredential(hWnd, ref rp, ref ui, ref cose, ref cd, ref opts, out attestationPtr);
            // A zero result with a null pointer is still treated as failure and goes through
            // Classify like any other result.
            if (hr != 0 || attestationPtr == IntPtr.Zero)
            {
                return Error(Classify(hr));
            }

            // The managed copy holds only pointers into platform memory, so the attestation object
            // is copied out before finally frees it.
            Attestation att = (Attestation)Marshal.PtrToStructure(attestationPtr, typeof(Attestation));
            byte[] attObj = new byte[att.cbAttestationObject];
            Marshal.Copy(att.pbAttestationObject, attObj, 0, attObj.Length);

            List<string> transports = new List<string>();
            // Only attestation versions 3 and up carry dwUsedTransport; for older ones transports
            // stays empty. Bits are checked in a fixed order, so flags 0x11 give
            // ["internal","usb"].
            if (att.dwVersion >= 3)
            {
                if ((att.dwUsedTransport & TransportInternal) != 0)
                {
                    transports.Add("internal");
                }
                if ((att.dwUsedTransport & TransportUsb) != 0)
                {
                    transports.Add("usb");
                }
                if ((att.dwUsedTransport & TransportNfc) != 0)
                {
                    transports.Add("nfc");
                }
                if ((att.dwUsedTransport & TransportBle) != 0)
                {
                    transports.Add("ble");
                }
                if ((att.dwUsedTransport & TransportHybrid) != 0)
                {
                    transports.Add("hybrid");
                }
            }

            // The JSON is assembled by hand; base64url values and the fixed transport names
            // contain nothing that needs escaping.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"type\":\"passkey\",\"ok\":true")
              .Append(",\"clientDataJSON\":\"").Append(ToBase64Url(clientDataBytes)).Append('"')
              .Append(",\"attestationObject\":\"").Append(ToBase64Url(attObj)).Append('"')
              .Append(",\"transports\":[");
            for (int i = 0; i < transports.Count; i++)
            {
                sb.Append(i == 0 ? "" : ",").Append('"').Append(transports[i]).Append('"');
            }
            sb.Append("]}");
            return sb.ToString();
        }
        catch (Exception)
        {
            // Any managed exception, such as a KeyNotFoundException for a missing required key,
            // becomes failed; native results were already classified above.
            return Error("failed");
        }
        finally
        {
            // The platform's result is freed first, then the pins and HGlobal blocks; this runs
            // even after a return from inside the try.
            if (attestationPtr != IntPtr.Zero)
            {
                WebAuthNFreeCredentialAttestation(attestationPtr);
            }
            foreach (GCHandle h in pinned)
            {
                h.Free();
            }
            foreach (IntPtr p in hgPtrs)
            {
                Marshal.FreeHGlobal(p);
            }
        }
    }

    /// <summary>
    /// Anmelden an diesem Rechner. Gibt eine JSON-Zeile zurück:
    /// { type=passkey, mode=get, ok, clientDataJSON, authenticatorData, signature,
    ///   credentialId, userHandle } bzw. { type=passkey, ok=false, error }.
    /// </summary>
    public static string Sign(IntPtr hWnd, Dictionary<string, string> o)
    {
        // Same probe as in Create: a missing DLL or a version below 1 gives unsupported.
        try
        {
            if (WebAuthNGetApiVersionNumber() < 1)
            {
                return Error("unsupported");
            }
        }
        catch (Exception)
        {
            return Error("unsupported");
        }

        // default(GCHandle) is unallocated, so finally frees the handle only if pinning actually
        // happened.
        GCHandle cdPin = default(GCHandle);
        IntPtr assertionPtr = IntPtr.Zero;
        try
        {
            // Same shape as Create's client data apart from type webauthn.get.
            string clientData = "{\"type\":\"webauthn.get\",\"challenge\":\"" + o["challenge"]
                + "\",\"origin\":\"" + JsonEscape(o["origin"]) + "\",\"crossOrigin\":false}";
            byte[] clientDataBytes = Encoding.UTF8.GetBytes(clientData);
            cdPin = GCHandle.Alloc(clientDataBytes, GCHandleType.Pinned);

            ClientData cd = new ClientData();
            cd.dwVersion = 1;
            cd.cbClientDataJSON = (uint)clientDataBytes.Length;
            cd.pbClientDataJSON = cdPin.AddrOfPinnedObject();
            cd.pwszHashAlgId = "SHA-256";

            int timeout;
            if (!int.TryParse(Get(o, "timeout", "120000"), out timeout) || timeout < 10000)
            {
                timeout = 120000;
            }

            // No credential list is passed (count 0), so the authenticator chooses among its
            // discoverable keys for the rpId; attachment and flags stay zero.
            GetOptions opts = new GetOptions();
            opts.dwVersion = 1;
            opts.dwTimeoutMilliseconds = (uint)timeout;
            opts.dwUserVerificationRequirement = Uv(Get(o, "uv", "required"));

            // rpId reaches the platform as a UTF-16 string because of CharSet.Unicode on the
            // import.
            int hr = WebAuthNAuthenticatorGetAssertion(hWnd, o["rpId"], ref cd, ref opts, out assertionPtr);
            if (hr != 0 || assertionPtr == IntPtr.Zero)
            {
                return Error(Classify(hr));
            }

            // Every pointer in the Assertion refers to platform memory, so Copy duplicates the
            // bytes before WebAuthNFreeAssertion runs in finally; an absent user handle comes out
            // as an empty string.
            Assertion a = (Assertion)Marshal.PtrToStructure(assertionPtr, typeof(Assertion));
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"type\":\"passkey\",\"mode\":\"get\",\"ok\":true")
              .Append(",\"clientDataJSON\":\"").Append(ToBase64Url(clientDataBytes)).Append('"')
              .Append(",\"authenticatorData\":\"").Append(ToBase64Url(Copy(a.pbAuthenticatorData, a.cbAuthenticatorData))).Append('"')
              .Append(",\"signature\":\"").Append(ToBase64Url(Copy(a.pbSignature, a.cbSignature))).Append('"')
              .Append(",\"credentialId\":\"").Append(ToBase64Url(Copy(a.Credential.pbId, a.Credential.cbId))).Append('"')
              .Append(",\"userHandle\":\"").Append(ToBase64Url(Copy(a.pbUserId, a.cbUserId))).Append('"')
              .Append("}");
            return sb.ToString();
        }
        catch (Exception)
        {
            return Error("failed");
        }
        finally
        {
            if (assertionPtr != IntPtr.Zero)
            {
                WebAuthNFreeAssertion(assertionPtr);
            }
            if (cdPin.IsAllocated)
            {
                cdPin.Free();
            }
        }
    }

    /// <summary>
    /// Returns a fresh array of the given length; with a null pointer no copy happens, so (Zero, 4)
    /// gives four zero bytes instead of throwing.
    /// </summary>
    private static byte[] Copy(IntPtr p, uint length)
    {
        byte[] bytes = new byte[length];
        if (length > 0 && p != IntPtr.Zero)
        {
            Marshal.Copy(p, bytes, 0, (int)length);
        }
        return bytes;
    }

    /// <summary>
    /// Returns the API version; Create and Sign require at least 1.
    /// </summary>
    [DllImport("webauthn.dll")]
    private static extern uint WebAuthNGetApiVersionNumber();

    // Parameters of a sign-in: rpId, challenge and an https origin on the rpId's domain.
    public static Dictionary<string, string> ParseGet(string query)
    {
        // Splits on & and then on the first =, so "a=b=c" maps a to "b=c". Pairs without a key,
        // such as "=x" or ones with no =, are ignored, and later duplicates overwrite earlier
        // ones. + becomes a space before unescaping, so an encoded %2B survives as +.
        Dictionary<string, string> o = new Dictionary<string, string>();
        foreach (string pair in (query ?? "").Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0)
            {
                o[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
        }
        // A missing or empty required value rejects the whole query with null.
        foreach (string key in new[] { "rpId", "challenge", "origin" })
        {
            if (!o.ContainsKey(key) || o[key].Length == 0)
            {
                return null;
            }
        }

        Uri origin;
        // The origin must be absolute https, and its host must equal the rpId or end with "." plus
        // the rpId, ignoring case: host a.b.c passes for rpId b.c, while xb.c fails because the
        // dot is required.
        if (!Uri.TryCreate(o["origin"], UriKind.Absolute, out origin) || origin.Scheme != "https")
        {
            return null;
        }
        string rp = o["rpId"].ToLowerInvariant();
        string host = origin.Host.ToLowerInvariant();
        if (host != rp && !host.EndsWith("." + rp, StringComparison.Ordinal))
        {
            return null;
        }

        // The challenge must decode as base64url of at most 4096 characters, but it is passed on
        // in its encoded form.
        if (FromBase64Url(o["challenge"]) == null)
        {
            return null;
        }
        return o;
    }

    // Parameters of a registration: additionally the user's id and name.
    public static Dictionary<string, string> Parse(string query)
    {
        // Same parsing and checks as ParseGet, except that userId and userName must also be
        // present and userId must decode too.
        Dictionary<string, string> o = new Dictionary<string, string>();
        foreach (string pair in (query ?? "").Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0)
            {
                o[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
        }
        foreach (string key in new[] { "rpId", "userId", "userName", "challenge", "origin" })
        {
            if (!o.ContainsKey(key) || o[key].Length == 0)
            {
                return null;
            }
        }

        Uri origin;
        if (!Uri.TryCreate(o["origin"], UriKind.Absolute, out origin) || origin.Scheme != "https")
        {
            return null;
        }
        string rp = o["rpId"].ToLowerInvariant();
        string host = origin.Host.ToLowerInvariant();
        if (host != rp && !host.EndsWith("." + rp, StringComparison.Ordinal))
        {
            return null;
        }

        if (FromBase64Url(o["challenge"]) == null || FromBase64Url(o["userId"]) == null)
        {
            return null;
        }
        return o;
    }

    /// <summary>
    /// Returns an HRESULT, 0 on success, and then fills attestation with a platform-allocated
    /// structure.
    /// </summary>
    [DllImport("webauthn.dll")]
    private static extern int WebAuthNAuthenticatorMakeCredential(
        IntPtr hWnd, ref RpInfo rp, ref UserInfo user, ref CoseParams pubKeyCredParams,
        ref ClientData clientData, ref MakeOptions options, out IntPtr attestation);

    [DllImport("webauthn.dll")]
    private static extern void WebAuthNFreeCredentialAttestation(IntPtr attestation);

    /// <summary>
    /// Gives a pointer to a UTF-16 error name for an HRESULT; Classify reads it.
    /// </summary>
    [DllImport("webauthn.dll")]
    private static extern IntPtr WebAuthNGetErrorName(int hr);

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorGetAssertion(
        IntPtr hWnd, string rpId, ref ClientData clientData, ref GetOptions options, out IntPtr assertion);

    [DllImport("webauthn.dll")]
    private static extern void WebAuthNFreeAssertion(IntPtr assertion);

    /// <summary>
    /// The code is inserted as is; every call in this class passes one of the fixed codes.
    /// </summary>
    public static string Error(string code)
    {
        return "{\"type\":\"passkey\",\"ok\":false,\"error\":\"" + code + "\"}";
    }

    // Maps the platform's result to cancelled, exists, unsupported or failed.
    private static string Classify(int hr)
    {
        // The name lookup is optional: if it throws or returns null, the decision rests on the raw
        // hr alone.
        string name = "";
        try
        {
            IntPtr p = WebAuthNGetErrorName(hr);
            if (p != IntPtr.Zero)
            {
                name = Marshal.PtrToStringUni(p) ?? "";
            }
        }
        catch (Exception)
        {
            name = "";
        }
        // Name checks and specific raw codes overlap so either source is enough; anything
        // unrecognised becomes failed.
        if (name == "NotAllowedError" || hr == unchecked((int)0x800704C7) || hr == unchecked((int)0x80090036))
        {
            return "cancelled";
        }
        if (name == "InvalidStateError" || hr == unchecked((int)0x8009000F))
        {
            return "exists";
        }
        if (name == "NotSupportedError")
        {
            return "unsupported";
        }
        return "failed";
    }

    /// <summary>
    /// Converts the uv text into the number the options structs expect; any other text, including
    /// "Required" with different casing, gives 1, the same as required.
    /// </summary>
    private static uint Uv(string v)
    {
        if (v == "required")
        {
            return 1;
        }
        if (v == "preferred")
        {
            return 2;
        }
        if (v == "discouraged")
        {
            return 3;
        }
        return 1;
    }

    /// <summary>
    /// none and any unknown text give 1; only lowercase indirect and direct change the result.
    /// </summary>
    private static uint Conveyance(string v)
    {
        if (v == "indirect")
        {
            return 2;
        }
        if (v == "direct")
        {
            return 3;
        }
        return 1;
    }

    /// <summary>
    /// An empty value counts as missing, so "timeout=" still gets its fallback.
    /// </summary>
    private static string Get(Dictionary<string, string> o, string key, string fallback)
    {
        string value;
        if (!o.TryGetValue(key, out value) || value.Length <= 0)
        {
            return fallback;
        }
        return value;
    }

    /// <summary>
    /// Escapes only backslash and double quote, backslash first so the added backslashes are not
    /// doubled again; a"b becomes a\"b.
    /// </summary>
    private static string JsonEscape(string s)
    {
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Standard base64 with the padding stripped and +/ swapped for -_; bytes FB FF give "+/8=" and
    /// then "-_8".
    /// </summary>
    private static string ToBase64Url(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Returns null instead of throwing for empty, longer than 4096 or malformed input; padding is
    /// restored first, so "-_8" becomes "+/8=" and decodes back to FB FF.
    /// </summary>
    private static byte[] FromBase64Url(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 4096)
        {
            return null;
        }
        string padded = s.Replace('-', '+').Replace('_', '/');
        while (padded.Length % 4 != 0)
        {
            padded += "=";
        }
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// PtrToStructure reads only as many bytes as these leading fields take, in this order, so
    /// their layout must match the start of the native struct.
    /// </summary>
    private struct Assertion
    {
        public uint dwVersion;
        public uint cbAuthenticatorData; public IntPtr pbAuthenticatorData;
        public uint cbSignature; public IntPtr pbSignature;
        public Credential Credential;
        public uint cbUserId; public IntPtr pbUserId;
    }

    /// <summary>
    /// Field order must match the native layout through dwUsedTransport, since fields are read by
    /// position; Create uses only the attestation object and dwUsedTransport.
    /// </summary>
    private struct Attestation
    {
        public uint dwVersion;
        public IntPtr pwszFormatType;
        public uint cbAuthenticatorData; public IntPtr pbAuthenticatorData;
        public uint cbAttestation; public IntPtr pbAttestation;
        public uint dwAttestationDecodeType; public IntPtr pvAttestationDecode;
        public uint cbAttestationObject; public IntPtr pbAttestationObject;
        public uint cbCredentialId; public IntPtr pbCredentialId;
        public ListOf Extensions;
        public uint dwUsedTransport;
    }

    /// <summary>
    /// pwszHashAlgId is marshalled as a UTF-16 string for the duration of the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ClientData
    {
        public uint dwVersion;
        public uint cbClientDataJSON;
        public IntPtr pbClientDataJSON;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszHashAlgId;
    }

    /// <summary>
    /// Written into the native array with StructureToPtr; pwszCredentialType is a raw pointer, so
    /// all entries share one HGlobal string.
    /// </summary>
    private struct CoseParam
    {
        public uint dwVersion;
        public IntPtr pwszCredentialType;
        public int lAlg;
    }

    private struct CoseParams
    {
        public uint cCredentialParameters;
        public IntPtr pCredentialParameters;
    }

    private struct Credential
    {
        public uint dwVersion;
        public uint cbId;
        public IntPtr pbId;
        public IntPtr pwszCredentialType;
    }

    private struct GetOptions
    {
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public ListOf CredentialList;
        public ListOf Extensions;
        public uint dwAuthenticatorAttachment;
        public uint dwUserVerificationRequirement;
        public uint dwFlags;
    }

    /// <summary>
    /// A count plus a pointer to a native array, left as zero and null when there is nothing to
    /// pass.
    /// </summary>
    private struct ListOf
    {
        public uint count;
        public IntPtr items;
    }

    /// <summary>
    /// Fields not set by Create stay zero or null, so there is no cancellation id and no separate
    /// exclude list; the excludes travel in CredentialList.
    /// </summary>
    private struct MakeOptions
    {
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public ListOf CredentialList;
        public ListOf Extensions;
        public uint dwAuthenticatorAttachment;
        public int bRequireResidentKey;
        public uint dwUserVerificationRequirement;
        public uint dwAttestationConveyancePreference;
        public uint dwFlags;
        public IntPtr pCancellationId;
        public IntPtr pExcludeCredentialList;
    }

    /// <summary>
    /// pwszIcon is left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RpInfo
    {
        public uint dwVersion;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszIcon;
    }

    /// <summary>
    /// The order matters: pwszIcon sits between pwszName and pwszDisplayName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo
    {
        public uint dwVersion;
        public uint cbId;
        public IntPtr pbId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszIcon;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszDisplayName;
    }
}
