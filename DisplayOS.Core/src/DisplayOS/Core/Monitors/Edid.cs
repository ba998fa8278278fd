/*
 * Reads raw EDID bytes into an EdidInfo, and writes edited EDID copies that carry one extra
 * detailed timing. EdidParser.Parse checks the fixed header and the base-block checksum, then
 * decodes identity, physical size, range limits and every detailed descriptor in the base block
 * and in CTA-861 extension blocks. EdidEditor.AddMode runs the other way: it validates the timing,
 * refuses damaged or unusual layouts, and builds an 18-byte descriptor. It places that descriptor
 * in a CTA block, raises the monitor's range and HDMI clock limits to cover it, and only then
 * recomputes every block's checksum, because each earlier step changes bytes. A registry-path
 * helper and the lab result records complete the file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DisplayOS.Core;
using DisplayOS.Core.Unlock;

namespace DisplayOS.Core.Monitors
{
    // ---------------------------------------------------------------
    // EDID: identidade (qual monitor é) e edição dos modos.
    // ---------------------------------------------------------------
    public sealed class EdidInfo
    {
        public string Manufacturer { get; set; } = "";   // ex.: "SAM"
        public ushort ProductCode { get; set; }
        public string Name { get; set; } = "";           // ex.: "S24D330"
        public string Serial { get; set; } = "";
        public int Year { get; set; }
        public int WidthCm { get; set; }
        public int HeightCm { get; set; }
        /// <summary>
        /// Pythagoras on the stored centimetres, converted to inches and rounded to one decimal: 53
        /// × 30 cm gives √3709 ≈ 60.90 cm, and 60.90 / 2.54 ≈ 23.98, so 24.0. If either size is
        /// zero or negative the result is 0.
        /// </summary>
        public double DiagonalInches => WidthCm <= 0 || HeightCm <= 0 ? 0
            : Math.Round(Math.Sqrt(WidthCm * WidthCm + HeightCm * HeightCm) / 2.54, 1);

        /// <summary>
        /// Set from the first base-block descriptor when it holds a timing; otherwise from the
        /// first timing found later, including those in extension blocks.
        /// </summary>
        public DisplayMode Native { get; set; }          // modo preferido (DTD #1)
        public double NativePixelClockMHz { get; set; }

        /// <summary>
        /// Every timing descriptor that decodes, in reading order: four base slots first, then each
        /// CTA block. The first entry and Native can therefore coincide.
        /// </summary>
        public List<(DisplayMode M, double ClockMHz)> DetailedModes { get; set; } = new();

        /// <summary>
        /// MinVHz, MaxVHz and MaxPixelClockMHz stay 0 unless a range-limits descriptor is present.
        /// </summary>
        public int MinVHz { get; set; }
        public int MaxVHz { get; set; }
        public int MaxPixelClockMHz { get; set; }        // do range limits do monitor
        /// <summary>
        /// Taken from byte 126 of the base block. Parse trusts this count only as far as the array
        /// actually holds whole blocks.
        /// </summary>
        public int Extensions { get; set; }
        /// <summary>
        /// True only when the 128 base-block bytes sum to 0 modulo 256. It stays false for null,
        /// short or wrongly headed input, where every other field keeps its default.
        /// </summary>
        public bool Valid { get; set; }
    }

    public static class EdidParser
    {
        /// <summary>
        /// Fixed 8-byte pattern every base block must start with. Parse gives up without it.
        /// </summary>
        static readonly byte[] Header = { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 };

        /// <summary>Lê identidade + modo nativo de um EDID cru (da Registry).</summary>
        public static EdidInfo Parse(byte[] edid)
        {
            var m = new EdidInfo();
            // Too-short input returns an empty, invalid EdidInfo instead of throwing, so callers
            // must check Valid or the fields.
            if (edid == null || edid.Length < 128)
            {
                return m;
            }

            for (int i = 0; i < 8; i++)
            {
                if (edid[i] != Header[i])
                {
                    return m;
                }
            }

            // Only the base block is checked here. Extension checksums are checked in
            // EdidEditor.AddMode.
            int sum = 0;
            for (int i = 0; i < 128; i++)
            {
                sum += edid[i];
            }

            m.Valid = (sum & 0xFF) == 0;

            // Manufacturer: 3 letras codificadas em 5 bits cada (1 = 'A').
            int mfg = (edid[8] << 8) | edid[9];
            // Each 5-bit field maps 1 to 'A'. For example, 0x4C2D splits into 19, 1 and 13, which
            // gives "SAM".
            m.Manufacturer = new string(new[]
            {
                (char)('A' + ((mfg >> 10) & 0x1F) - 1),
                (char)('A' + ((mfg >> 5) & 0x1F) - 1),
                (char)('A' + (mfg & 0x1F) - 1)
            });
            // Little-endian, unlike the big-endian manufacturer word just above.
            m.ProductCode = (ushort)(edid[10] | (edid[11] << 8));

            // The stored byte counts years from 1990.
            m.Year = edid[17] + 1990;
            m.WidthCm = edid[21];
            m.HeightCm = edid[22];
            m.Extensions = edid[6 + 120];

            // Four 18-byte slots start at byte 54. Only slot 0 may claim Native outright.
            for (int d = 0; d < 4; d++)
            {
                ReadDescriptor(edid, 54 + d * 18, m, d == 0);
            }

            // Blocos de extensão: às vezes trazem DTDs extras (CTA-861).
            for (int b = 1; b <= m.Extensions; b++)
            {
                int off = b * 128;
                // Blocks that are missing from the array or are not tagged 0x02 are skipped, so
                // other extension types add nothing.
                if ((off + 128) > edid.Length || edid[off] != 0x02)
                {
                    continue;
                }

                // Byte 2 of a CTA block is the offset where detailed descriptors begin. Values
                // below 4 would overlap the block header, so such blocks are skipped.
                int dStart = edid[off + 2];
                if (dStart < 4)
                {
                    continue;
                }

                // Stops at 18-byte slots that would reach the checksum byte. A slot whose clock
                // bytes are both zero ends the list, because padding follows.
                for (int p = off + dStart; p + 18 <= off + 127; p += 18)
                {
                    if (edid[p] == 0 && edid[p + 1] == 0)
                    {
                        break;
                    }

                    ReadDescriptor(edid, p, m, isFirst: false);
                }
            }

            return m;
        }

        /// <summary>
        /// Decodes one 18-byte slot. A nonzero clock means a timing; a zero clock means a text or
        /// limits descriptor, told apart by byte 3.
        /// </summary>
        static void ReadDescriptor(byte[] e, int o, EdidInfo m, bool isFirst)
        {
            int pixClock = e[o] | (e[o + 1] << 8);
            if (pixClock != 0)
            {
                // Each 12-bit value is a low byte plus one nibble of the shared byte 4 or byte 7.
                // The high nibble belongs to active, the low nibble to blanking.
                int hActive = e[o + 2] | ((e[o + 4] & 0xF0) << 4);
                int hBlank = e[o + 3] | ((e[o + 4] & 0x0F) << 8);
                int vActive = e[o + 5] | ((e[o + 7] & 0xF0) << 4);
                int vBlank = e[o + 6] | ((e[o + 7] & 0x0F) << 8);
                // A timing with no visible area is dropped without touching Native or
                // DetailedModes.
                if (hActive == 0 || vActive == 0)
                {
                    return;
                }

                double mhz = pixClock / 100.0;
                // The clock is stored in 10 kHz units. For example, 14850 is 148.5 MHz; with
                // totals 2200 × 1125 that gives 148.5e6 / 2,475,000 = 60 Hz, which is rounded to
                // an integer, and the mode is always tagged with 32 bits per pixel.
                double refresh = (mhz * 1e6) / ((hActive + hBlank) * (double)(vActive + vBlank));
                var modo = new DisplayMode(hActive, vActive, (int)Math.Round(refresh), 32);

                m.DetailedModes.Add((modo, mhz));
                // Slot 0 overwrites Native unconditionally, even if an earlier call filled it.
                // Later slots fill Native only while it is still null.
                if (isFirst)
                {
                    m.Native = modo;
                    m.NativePixelClockMHz = mhz;
                }
                else if (m.Native == null)
                {
                    m.Native = modo;
                    m.NativePixelClockMHz = mhz;
                }
                return;
            }

            // Descritor de texto / limites (pixClock == 0).
            byte tipo = e[o + 3];
            if (tipo == 0xFC)
            {
                m.Name = Texto(e, o);
            }
            else if (tipo == 0xFF)
            {
                m.Serial = Texto(e, o);
            }
            else if (tipo == 0xFD)
            {
                int offs = e[o + 4];
                // Bit 0 of byte 4 adds 255 to the minimum and bit 1 adds 255 to the maximum, so
                // stored 25 with the bit set reads as 280 Hz.
                m.MinVHz = e[o + 5] + (((offs & 0x01) != 0) ? 255 : 0);
                m.MaxVHz = e[o + 6] + (((offs & 0x02) != 0) ? 255 : 0);
                // Byte 9 holds the maximum pixel clock in 10 MHz steps.
                m.MaxPixelClockMHz = e[o + 9] * 10;
            }
        }

        /// <summary>
        /// The text occupies the 13 bytes after a 5-byte descriptor header. Everything from the
        /// first newline on is discarded, then surrounding spaces are trimmed.
        /// </summary>
        static string Texto(byte[] e, int o)
        {
            string s = Encoding.ASCII.GetString(e, o + 5, 13);
            return s.Split('\n')[0].Trim();
        }

        /// <summary>Chave da Registry que guarda o EDID de um monitor, pelo caminho do dispositivo.</summary>
        public static string RegistryKeyPath(string dpath)
        {
            // \\?\DISPLAY#GSM5B08#5&358e4953...#0 → Enum\DISPLAY\GSM5B08\5&358e4953...
            if (string.IsNullOrEmpty(dpath))
            {
                return null;
            }

            // Splits on '#' after stripping the device-path prefix. Only the second and third
            // parts are used, so any trailing part is ignored; a path that is not a DISPLAY path
            // yields null.
            var partes = dpath.Replace(@"\\?\", "").Split('#');
            if (partes.Length < 3 || !partes[0].Equals("DISPLAY", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{partes[1]}\{partes[2]}\Device Parameters";
        }
    }

    // ---------------------------------------------------------------
    // Editor de EDID: acrescenta um modo como descritor de detalhamento
    // num bloco CTA-861 e abre os limites do monitor para ele.
    // ---------------------------------------------------------------
    public static class EdidEditor
    {
        /// <summary>Descritor de detalhamento (18 bytes) para um modo.</summary>
        public static byte[] BuildDescriptor(DisplayTiming t, int larguraMm = 0, int alturaMm = 0)
        {
            // Validate throws ArgumentException before any byte is written, so the masks below
            // never silently cut a value that is too large.
            Validate(t);
            var dtd = new byte[18];

            // Despite the name, the unit is 10 kHz. For example, 148,500,000 Hz becomes 14850
            // (0x3A02), stored low byte first as 0x02, 0x3A.
            int clockKhz = (int)Math.Round(t.PixelClockHz / 10_000.0);
            int hBlank = t.HBlank;
            int vBlank = t.VBlank;

            dtd[0] = (byte)clockKhz;
            dtd[1] = (byte)(clockKhz >> 8);
            dtd[2] = (byte)t.HActive;
            dtd[3] = (byte)hBlank;
            // The upper nibble holds bits 8–11 of active and the lower nibble those of blanking.
            // For example, 1920 (0x780) and 280 (0x118) give 0x71.
            dtd[4] = (byte)((((t.HActive >> 8) & 0xF) << 4) | ((hBlank >> 8) & 0xF));
            dtd[5] = (byte)t.VActive;
            dtd[6] = (byte)vBlank;
            dtd[7] = (byte)((((t.VActive >> 8) & 0xF) << 4) | ((vBlank >> 8) & 0xF));
            dtd[8] = (byte)t.HFrontPorch;
            dtd[9] = (byte)t.HSync;
            // Front porch and sync share byte 10 as two low nibbles. Their bits 4–5 go into byte
            // 11, next to the 2 high bits of the horizontal porch and sync.
            dtd[10] = (byte)(((t.VFrontPorch & 0xF) << 4) | (t.VSync & 0xF));
            dtd[11] = (byte)((((t.HFrontPorch >> 8) & 3) << 6) | (((t.HSync >> 8) & 3) << 4) |
                             (((t.VFrontPorch >> 4) & 3) << 2) | ((t.VSync >> 4) & 3));
            // Image size in millimetres, 12 bits each. For example, 530 mm is stored as 0x12, with
            // 2 in the high nibble of byte 14.
            dtd[12] = (byte)larguraMm;
            dtd[13] = (byte)alturaMm;
            dtd[14] = (byte)((((larguraMm >> 8) & 0xF) << 4) | ((alturaMm >> 8) & 0xF));
            dtd[15] = 0;
            dtd[16] = 0;
            // 0x18 sets the sync-type bits. Bit 2 marks positive vertical sync and bit 1 marks
            // positive horizontal sync, exactly the two bits ReadDescriptor reads back.
            dtd[17] = (byte)(0x18 | (t.VSyncPositive ? 0x04 : 0) | (t.HSyncPositive ? 0x02 : 0));

            return dtd;
        }

        /// <summary>Lê um descritor de detalhamento (o native-mode é o 1º, no byte 54).</summary>
        public static DisplayTiming ReadDescriptor(byte[] e, int o)
        {
            // Returns null for a zero clock, which marks a non-timing descriptor, so callers must
            // treat null as "not a mode".
            int clockKhz = e[o] | (e[o + 1] << 8);
            if (clockKhz == 0)
            {
                return null;
            }

            int hActive = e[o + 2] | ((e[o + 4] & 0xF0) << 4);
            int hBlank = e[o + 3] | ((e[o + 4] & 0x0F) << 8);
            int vActive = e[o + 5] | ((e[o + 7] & 0xF0) << 4);
            int vBlank = e[o + 6] | ((e[o + 7] & 0x0F) << 8);
            int hFront = e[o + 8] | (((e[o + 11] >> 6) & 3) << 8);
            int hSync = e[o + 9] | (((e[o + 11] >> 4) & 3) << 8);
            // Exact inverse of the packing in BuildDescriptor for bytes 8–11.
            int vFront = (e[o + 10] >> 4) | (((e[o + 11] >> 2) & 3) << 4);
            int vSync = (e[o + 10] & 0xF) | ((e[o + 11] & 3) << 4);
            bool vPos = (e[o + 17] & 0x04) != 0;
            bool hPos = (e[o + 17] & 0x02) != 0;

            // Back porch is not stored, so it is derived. For example, blank 280 − front 88 − sync
            // 44 gives 148; an inconsistent descriptor can yield a negative value.
            return new DisplayTiming(
                hActive, hFront, hSync, hBlank - hFront - hSync,
                vActive, vFront, vSync, vBlank - vFront - vSync,
                clockKhz * 10_000L, hPos, vPos, "EDID");
        }

        static void Validate(DisplayTiming t)
        {
            // 655,350,000 Hz is 65535 × 10 kHz, the largest value the 16-bit clock field can hold.
            if (t.PixelClockHz > 655_350_000L)
            {
                throw new ArgumentException(
                    $"O clock de {t.PixelClockMHz:0} MHz não cabe num descritor do EDID (máximo 655 MHz).");
            }
            // Active and blanking sizes have 12 bits (maximum 4095). Horizontal porch and sync
            // have 10 bits (1023); vertical porch and sync have 6 bits (63).
            if (t.HActive > 4095 || t.VActive > 4095 || t.HBlank > 4095 || t.VBlank > 4095)
            {
                throw new ArgumentException("Resolução ou intervalo grande demais para o EDID.");
            }
            if (t.HFrontPorch > 1023 || t.HSync > 1023 || t.VFrontPorch > 63 || t.VSync > 63)
            {
                throw new ArgumentException("Tempos fora do que o EDID consegue guardar.");
            }
            // A negative back porch means blanking is shorter than front porch plus sync, which
            // the descriptor cannot express.
            if (t.HBackPorch < 0 || t.VBackPorch < 0)
            {
                throw new ArgumentException("Tempos inválidos.");
            }
        }

        /// <summary>Recalcula o checksum do bloco (a soma dos 128 bytes tem que dar 0).</summary>
        public static void FixChecksum(byte[] edid, int bloco)
        {
            // Sums bytes 0–126 of the block and writes the complement to byte 127. For example, a
            // sum of 0x3A5 has low byte 0xA5, so 0x5B is stored and the total becomes 0x400; a low
            // byte of 0 stores 0.
            int o = bloco * 128;
            int soma = 0;
            for (int i = 0; i < 127; i++)
            {
                soma += edid[o + i];
            }

            edid[o + 127] = (byte)((256 - (soma & 0xFF)) & 0xFF);
        }

        public static bool ChecksumOk(byte[] edid, int bloco)
        {
            // The caller must make sure the array holds the whole block; no bounds check is done
            // here.
            int o = bloco * 128;
            int soma = 0;
            for (int i = 0; i < 128; i++)
            {
                soma += edid[o + i];
            }

            return (soma & 0xFF) == 0;
        }

        /// <summary>
        /// Gera o EDID novo com o modo dado num descritor de um bloco CTA-861.
        /// Retorna a mensagem de erro se não der: EDID ilegível, DisplayID, muitas
        /// extensões, ou sem espaço pra botar mais um descritor.
        /// </summary>
        public static (byte[] edid, string erro) AddMode(byte[] origem, DisplayTiming t)
        {
            // Every failure returns (null, message) and never throws. The input array is never
            // written; all edits go to a copy.
            if (origem == null || origem.Length < 128)
            {
                return (null, "EDID ausente ou incompleto.");
            }

            try
            {
                Validate(t);
            }
            catch (ArgumentException ex)
            {
                return (null, ex.Message);
            }

            var inspecao = EdidParser.Parse(origem);
            // Parse reads this count from byte 126. More than 3 extensions is refused.
            if (inspecao.Extensions > 3)
            {
                return (null, "Este monitor usa um EDID com muitos blocos; para não arriscar, o DisplayOS não edita.");
            }

            int totalBlocos = 1 + inspecao.Extensions;
            // The array must really contain as many blocks as the base block announces.
            if (origem.Length < totalBlocos * 128)
            {
                return (null, "EDID incompleto (faltam blocos de extensão).");
            }

            // Cabeçalho fixo: 00, FF ×6 e 00.
            byte[] cabec = { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 };
            for (int i = 0; i < 8; i++)
            {
                if (origem[i] != cabec[i])
                {
                    return (null, "O EDID deste monitor está com o cabeçalho estragado; o DisplayOS não edita.");
                }
            }

            // Every block, not only the base, must already have a correct checksum before editing.
            for (int b = 0; b < totalBlocos; b++)
            {
                if (!ChecksumOk(origem, b))
                {
                    return (null, "O EDID deste monitor está com defeito (soma de conferência errada); o DisplayOS não edita.");
                }
            }

            // The centimetre size from the base block becomes millimetres for the descriptor. A
            // monitor reporting 0 cm gets 0 mm.
            byte[] dtd = BuildDescriptor(t, inspecao.WidthCm * 10, inspecao.HeightCm * 10);

            // Acha um bloco CTA-861 (extensão tag 0x02) para encaixar o descritor no
            // espaço livre do fim dele. Se não houver, tenta criar um bloco novo (só
            // se a tabela de extensões estiver vazia e sobrar a 1ª extensão).
            int blocoCta = -1;
            for (int b = 1; b < totalBlocos; b++)
            {
                if (origem[b * 128] == 0x02)
                {
                    blocoCta = b;
                    break;
                }
            }

            byte[] saida;
            // A new CTA block is created only when the EDID has no extensions at all. Existing
            // non-CTA extensions stop the edit.
            if (blocoCta < 0)
            {
                if (inspecao.Extensions != 0)
                {
                    return (null, "O EDID tem extensão que não é CTA-861 (ex.: DisplayID). O DisplayOS não edita esse tipo.");
                }

                saida = new byte[256];
                Array.Copy(origem, saida, 128);
                // The extension count in the base block changes here; the checksum loop at the end
                // relies on this byte to cover the new block.
                saida[126] = 1;    // uma extensão

                // bloco de extensão novo, com o descritor logo no começo
                saida[128] = 0x02;
                // Byte 2 = 4 means descriptors start right after the 4-byte header, with no data
                // blocks, so the new descriptor sits at offset 132.
                saida[129] = 0x03;         // revisão
                saida[130] = 0x04;         // descritores a partir do byte 4
                saida[131] = 0x00;
                Array.Copy(dtd, 0, saida, 132, 18);
                // blocoCta tells RaiseClockLimits which block to scan. In a new block it finds no
                // data blocks and changes nothing.
                blocoCta = 1;
            }
            else
            {
                saida = new byte[totalBlocos * 128];
                Array.Copy(origem, saida, saida.Length);

                // primeiro espaço livre (descritores em zero) depois do que já tem
                int dst = -1;
                // CTA blocks are tried in order. The first one that returns a slot wins, and a
                // malformed one aborts the whole edit.
                for (int b = 1; b < totalBlocos; b++)
                {
                    if (dst >= 0)
                    {
                        break;
                    }

                    if (saida[b * 128] == 0x02)
                    {
                        (int posicao, string erroBloco) = EncaixarDescritor(saida, b, t);
                        if (erroBloco != null)
                        {
                            return (null, erroBloco);
                        }

                        dst = posicao;
                    }
                }

                if (dst < 0)
                {
                    // Appending is allowed only while the result stays at 3 blocks or fewer.
                    if (totalBlocos >= 3)
                    {
                        return (null, "Não há espaço livre no EDID para mais um modo (os blocos de extensão estão cheios).");
                    }

                    // cria mais um bloco CTA no fim
                    byte[] maior = new byte[(totalBlocos + 1) * 128];
                    Array.Copy(saida, maior, saida.Length);
                    int o = totalBlocos * 128;
                    maior[o] = 0x02;
                    maior[o + 1] = 0x03;
                    maior[o + 2] = 0x04;
                    maior[o + 3] = 0x00;
                    // Byte 126 now counts the appended block, so the final checksum loop includes
                    // it.
                    maior[126] = (byte)totalBlocos;
                    saida = maior;
                    dst = o + 4;
                }

                Array.Copy(dtd, 0, saida, dst, 18);
            }

            // Limits are raised after the descriptor is placed and before checksums, because both
            // steps rewrite bytes the checksums cover.
            RaiseRangeLimits(saida, t);
            RaiseClockLimits(saida, blocoCta, t);      // desbloqueia os modos na faixa do clock

            // recalcula o checksum de todos os blocos.
            for (int b = 0; b < 1 + saida[126]; b++)
            {
                FixChecksum(saida, b);
            }

            return (saida, null);
        }

        /// <summary>
        /// Sobe o clock máximo (TMDS) dos blocos HDMI e HDMI Forum do bloco CTA
        /// quando ele fica abaixo do clock do modo.
        /// </summary>
        static void RaiseClockLimits(byte[] edid, int bloco, DisplayTiming t)
        {
            int o = bloco * 128;
            int fim = o + Math.Min(edid[o + 2], (byte)127);
            // Clock in 5 MHz units, rounded up. For example, 594 MHz gives ceil(118.8) = 119,
            // which the HDMI fields then cap at 68 or 125.
            int clockLimite = (int)Math.Ceiling(t.PixelClockHz / 5_000_000.0);
            int p = o + 4;

            // Walks the data-block collection between byte 4 and the descriptor offset. Each
            // header byte has a 3-bit tag and a 5-bit length.
            while (p < fim)
            {
                int tag = edid[p] >> 5;
                int tam = edid[p] & 0x1F;
                // A zero length or a block running into the descriptor area stops the walk instead
                // of reading past it.
                if (tam == 0 || p + tam >= fim)
                {
                    break;
                }

                if (tag == 3 && tam >= 3)
                {
                    // The 3-byte identifier after the header is read little-endian to select which
                    // clock byte to patch.
                    int oui = edid[p + 1] | (edid[p + 2] << 8) | (edid[p + 3] << 16);

                    // A field is raised only if it is present, nonzero and below the needed value.
                    // It is never lowered.
                    if (oui == 0x000C03 && tam >= 7 && edid[p + 7] != 0 && edid[p + 7] < clockLimite)
                    {
                        edid[p + 7] = (byte)Math.Min(68, clockLimite);        // HDMI 1.x
                    }
                    if (oui == 0xC45DD8 && tam >= 5 && edid[p + 5] != 0 && edid[p + 5] < clockLimite)
                    {
                        edid[p + 5] = (byte)Math.Min(125, clockLimite);       // HF-VSDB
                    }
                }
                p += 1 + tam;
            }
        }

        static void RaiseRangeLimits(byte[] edid, DisplayTiming t)
        {
            // Only the first range-limits descriptor in the four base slots is edited. The method
            // returns right after it, and does nothing if none exists.
            for (int d = 0; d < 4; d++)
            {
                int o = 54 + d * 18;
                if (edid[o] != 0 || edid[o + 1] != 0 || edid[o + 3] != 0xFD)
                {
                    continue;
                }

                // Byte 18 is the EDID version and byte 19 the revision. Only for 1.4 and later are
                // the +255 offset bits in byte 4 read or set; otherwise they count as clear.
                bool atLeast14 = edid[18] == 0x01 && edid[19] >= 0x04;
                int offs = atLeast14 ? edid[o + 4] : 0;

                int vHzMax = edid[o + 6] + (((offs & 0x02) != 0) ? 255 : 0);
                int hKhzMax = edid[o + 8] + (((offs & 0x08) != 0) ? 255 : 0);

                int vHz = (int)Math.Ceiling(t.RefreshHz);
                // Line rate in kHz, rounded up. For example, 148.5 MHz over an HTotal of 2200
                // gives 67.5, stored as 68.
                int hKhz = (int)Math.Ceiling(t.PixelClockHz / (double)t.HTotal / 1000.0);

                if (vHz > vHzMax)
                {
                    // Needed values above 255 are stored as value − 255 with the offset bit set.
                    // For example, 280 Hz is stored as 25 plus bit 1. Without 1.4 the byte is
                    // capped at 255.
                    if (vHz > 255 && atLeast14)
                    {
                        offs |= 0x02;
                        edid[o + 6] = (byte)Math.Min(255, vHz - 255);
                    }
                    else
                    {
                        edid[o + 6] = (byte)Math.Min(255, vHz);
                    }
                }

                if (hKhz > hKhzMax)
                {
                    if (hKhz > 255 && atLeast14)
                    {
                        offs |= 0x08;
                        edid[o + 8] = (byte)Math.Min(255, hKhz - 255);
                    }
                    else
                    {
                        edid[o + 8] = (byte)Math.Min(255, hKhz);
                    }
                }

                if (atLeast14)
                {
                    edid[o + 4] = (byte)offs;
                }

                // Clock máximo do range limits: deixa ele cobrir o que se instala.
                int mhzMax = (int)Math.Ceiling(t.PixelClockHz / 10_000_000.0);
                if (mhzMax > edid[o + 9])
                {
                    edid[o + 9] = (byte)Math.Min(255, mhzMax);
                }

                // Com dados CVT (byte 10 = 04), limpa os bits altos do byte 12.
                if (edid[o + 10] == 0x04)
                {
                    edid[o + 12] &= 0x03;
                }
                return;
            }
        }

        /// <summary>
        /// Acha o byte onde o próximo descritor pode entrar num bloco CTA (o
        /// primeiro descritor todo em zero). Se o mesmo modo já tem um
        /// descritor ali, reaproveita esse byte em vez de criar duplicata.
        /// </summary>
        static (int posicao, string erro) EncaixarDescritor(byte[] edid, int bloco, DisplayTiming t)
        {
            int o = bloco * 128;
            int dStart = edid[o + 2];
            // An offset of 0 means the block has no descriptors. It is set to 4 in the output
            // copy, so descriptors start right after the header.
            if (dStart == 0)
            {
                dStart = 4;
                edid[o + 2] = 4;
            }

            if (dStart < 4 || dStart > 127)
            {
                return (-1, "Bloco CTA-861 com formato inesperado.");
            }

            int fim = o + 127;
            // Stops before slots that would overlap the checksum byte at the end of the block.
            for (int p = o + dStart; p + 18 <= fim; p += 18)
            {
                bool tudoZero = true;
                for (int i = 0; i < 18; i++)
                {
                    if (edid[p + i] != 0)
                    {
                        tudoZero = false;
                        break;
                    }
                }

                if (tudoZero)
                {
                    return (p, null);       // espaço livre
                }

                // Only timing slots are compared, so a zero-clock slot that is not fully empty is
                // skipped.
                if (edid[p] != 0 || edid[p + 1] != 0)
                {
                    DisplayTiming ja = ReadDescriptor(edid, p);
                    // Same resolution and a refresh within 0.6 Hz counts as the same mode. For
                    // example, 59.94 against 60 is reused, so repeated edits overwrite one slot
                    // instead of filling the block.
                    if (ja != null && ja.HActive == t.HActive && ja.VActive == t.VActive
                        && Math.Abs(ja.RefreshHz - t.RefreshHz) < 0.6)
                    {
                        return (p, null);   // esse modo já está conhecido: sobrescreve
                    }
                }
            }

            // A full block returns −1 with no error, so AddMode moves on to the next CTA block or
            // appends one.
            return (-1, null);
        }
    }

    /// <summary>Resultado de um teste de modo na bancada.</summary>
    public sealed class LabTestResult
    {
        /// <summary>
        /// Local time of creation unless set otherwise.
        /// </summary>
        public DateTime At { get; set; } = DateTime.Now;
        public string MonitorId { get; set; } = "";   // "GSM5B08#5&358e4953"
        public string Monitor { get; set; } = "";     // "LG 23,8\u2033"
        public string Gpu { get; set; } = "";
        public string Driver { get; set; }
        public string Connection { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public int Hz { get; set; }
        public int ClockMHz { get; set; }
        public UnlockMethod? Method { get; set; }
        public string Detail { get; set; } = "";
        public TestOutcome Outcome { get; set; }

        /// <summary>Taxa MEDIDA pela tela, não a que o Windows diz.</summary>
        public double? MeasuredHz { get; set; }

        /// <summary>Desvio entre os quadros (ms): regularidade do sinal.</summary>
        public double? JitterMs { get; set; }

        /// <summary>Taxa que o Windows reportava na janela DEPOIS do modo aplicado: pega o driver mentindo.</summary>
        public double? WindowsHz { get; set; }
    }

    // ---------------------------------------------------------------
    // Laboratório: grade Monitor × modo, com o estado de cada taxa e o
    // último teste feito nela.
    // ---------------------------------------------------------------
    public sealed record LabCell(int Hz, ModeStatus Status, int ClockMHz, TestOutcome? LastTest, DateTime? LastTestAt);

    /// <summary>
    /// One resolution per row, with one LabCell per refresh rate tried at it.
    /// </summary>
    public sealed record LabRow(int Width, int Height, bool Native, int ListedMax, int LinkMax, int Best, List<LabCell> Cells);
}
