/*
 * Keeps, per device EUI, a window of the latest five accelerometer readings and judges from it
 * whether a device has fallen, with readings staying stable, or is moving again, with a large jump
 * between readings. InsertGeolocation has to be called with each stored position before IsFallen
 * or IsMoving is asked about that device, and the window lives only in this instance's memory.
 */
using LorveNo.Domain.Models;
using CloudantService.Domain.Model;
using System.Collections.Generic;
using System.Linq;

namespace CloudantService.Application.Controller
{
    public class FallenDeviceController
    {
        /// <summary>
        /// Keyed by device EUI; each list is ordered oldest first and holds at most five readings.
        /// </summary>
        private Dictionary<string, List<Accelerometer>> dicFallenDevice;

        public FallenDeviceController()
        {
            this.dicFallenDevice = new Dictionary<string, List<Accelerometer>>();
        }

        public void InsertGeolocation(Geolocation geolocation)
        {
            // Positions without an accelerometer leave the window unchanged; once five readings
            // are held the oldest is dropped before adding, so r1 to r5 plus r6 leaves r2 to r6.
            int qtyData = 5;

            if (geolocation.Accelerometer != null)
            {
                if (this.dicFallenDevice.ContainsKey(geolocation.DeviceEUI) == false)
                {
                    this.dicFallenDevice[geolocation.DeviceEUI] = new List<Accelerometer>();
                    this.dicFallenDevice[geolocation.DeviceEUI].Add(geolocation.Accelerometer);
                }
                else if (this.dicFallenDevice[geolocation.DeviceEUI].Count < qtyData)
                {
                    this.dicFallenDevice[geolocation.DeviceEUI].Add(geolocation.Accelerometer);
                }
                else
                {
                    this.dicFallenDevice[geolocation.DeviceEUI].RemoveAt(0);
                    this.dicFallenDevice[geolocation.DeviceEUI].Add(geolocation.Accelerometer);
                }
            }
        }

        public bool IsFallen(string deviceEUI)
        {
            // Returns false until five readings exist. An axis is stable only if every step
            // between consecutive readings stays within 16 in either direction, and the device
            // counts as fallen when at least two of the three axes are stable; X steps of 3, -5,
            // 10 and 2 keep X stable, while one step of 17 makes it unstable.
            int qtyData = 5;

            if (this.dicFallenDevice.ContainsKey(deviceEUI) == false)
            {
                return false;
            }
            else if (this.dicFallenDevice[deviceEUI].Count < qtyData)
            {
                return false;
            }

            Accelerometer acc1 = this.dicFallenDevice[deviceEUI].ElementAt(0);
            Accelerometer acc2;

            bool verifyX = true;
            bool verifyY = true;
            bool verifyZ = true;

            int size = this.dicFallenDevice[deviceEUI].Count;
            for (int i = 1; i < size; i++) 
            {
                acc2 = this.dicFallenDevice[deviceEUI].ElementAt(i);

                double dif = (double)acc2.AccelAxisX - (double)acc1.AccelAxisX;
                if (dif > 16 || dif < -16)
                {
                    verifyX = false;
                }
                
                dif = (double)acc2.AccelAxisY - (double)acc1.AccelAxisY;
                if (dif > 16 || dif < -16)
                {
                    verifyY = false;
                }
                
                dif = (double)acc2.AccelAxisZ - (double)acc1.AccelAxisZ;
                if (dif > 16 || dif < -16)
                {
                    verifyZ = false;
                }

                // Each reading is compared with the previous one, not the first, so a slow drift
                // of up to 16 per step still counts as stable.
                acc1 = acc2;
            }

            int quant = 0;
            if (verifyX)
            {
                quant++;
            }
            if (verifyY)
            {
                quant++;
            }
            if (verifyZ)
            {
                quant++;
            }

            if (quant >= 2)
            {
                return true;
            }

            return false;

        }

        public bool IsMoving(string deviceEUI)
        {
            // True as soon as one consecutive pair differs by more than 16 on at least two axes,
            // and it needs at least two readings; steps of 20 on X and -18 on Y count as movement,
            // 20 on X alone does not.
            if (this.dicFallenDevice.ContainsKey(deviceEUI) == false ||
                this.dicFallenDevice[deviceEUI].Count < 2)
            {
                return false;
            }

            Accelerometer acc1 = this.dicFallenDevice[deviceEUI].ElementAt(0);
            int size = this.dicFallenDevice[deviceEUI].Count;
            for (int i = 1; i < size; i++)
            {
                Accelerometer acc2 = this.dicFallenDevice[deviceEUI].ElementAt(i);

                double difX = (double)acc2.AccelAxisX - (double)acc1.AccelAxisX;
                double difY = (double)acc2.AccelAxisY - (double)acc1.AccelAxisY;
                double difZ = (double)acc2.AccelAxisZ - (double)acc1.AccelAxisZ;

                int quant = 0;
                if (System.Math.Abs(difX) > 16)
                {
                    quant++;
                }
                if (System.Math.Abs(difY) > 16)
                {
                    quant++;
                }
                if (System.Math.Abs(difZ) > 16)
                {
                    quant++;
                }

                if (quant >= 2)
                {
                    return true;
                }
                else
                {
                    acc1 = acc2;
                }
            }

            return false;
        }
    }
}
