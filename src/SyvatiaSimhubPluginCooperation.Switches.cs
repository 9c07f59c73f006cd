/*
 * Finds a CSD Nano entry in the shared switch table by device id, and copies one SwitchItem's
 * fields into a SwitchState, decoding its fixed UTF-8 id and name buffers.
 */
namespace Syvatia.Plugin
{
    internal sealed partial class SyvatiaSimhubPluginCooperation
    {
        /// <summary>
        /// The index of the CSD Nano slot whose device id matches after normalizing, or -1 for a
        /// blank or unknown id.
        /// </summary>
        private static unsafe int FindCsdNanoSwitchIndex(SharedState* state, string deviceId)
        {
            // A null, empty or whitespace-only id matches no slot, so -1 comes back without a
            // scan.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return -1;
            }

            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                SwitchItem* item = &items[i];
                // Slots are checked in index order, so the first matching CSD Nano slot wins; the
                // 128-byte id buffer is decoded before DeviceIdsEqual compares it.
                if (IsCsdNanoSwitch(item) && DeviceIdsEqual(ReadUtf8(item->device_id_utf8, 128), deviceId))
                {
                    return i;
                }
            }

            return -1;
        }

        private static unsafe SwitchState ReadSwitch(int index, SwitchItem* item)
        {
            return new SwitchState
            {
                Index = index,
                UiState = item->ui_state,
                Owner = item->owner,
                Seq = item->seq,
                WriterId = item->writer_id,
                DeviceOnline = item->device_online,
                DeviceId = ReadUtf8(item->device_id_utf8, 128),
                DeviceName = ReadUtf8(item->device_name_utf8, 64),
            };
        }
    }
}
