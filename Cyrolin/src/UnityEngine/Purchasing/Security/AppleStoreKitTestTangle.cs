/*
 * Keeps a fixed byte payload as a base64 string, together with an index table and an integer key.
 * Data hands all three to a static helper and returns whatever that helper produces.
 */
using System;
using UnityEngine.Purchasing.Security;

namespace UnityEngine.Purchasing.Security {
                public class AppleStoreKitTestTangle
                {
                        /// <summary>
                        /// Decoded from base64 once, when the class is first used. Every call to
                        /// Data passes this same array rather than decoding the string again.
                        /// </summary>
                        private static byte[] data = Convert.FromBase64String("8ag7kWzPDiA+woPQoGWFCn2hOaLsx0xdZGI40RbhZtOZv/sn2fRrlNHVjqmyr7iWtKns1u3U296I2dvOlVsq0NzU3MvVjqmyr7iWtKntX9w6sj3GO9C1EPizHqvVKJfWc6ep4cEy1FWluBNcL1CvOtrHs/vPKu9svavqjzEiccSA0cjyV9IoVBUK9sDW5JEWkrMdboJqSGdkdYCXqXYyskQmbleIQjLA9WWC9wyuQuia6mabvnZKR/Ye9wUNbzwIh9DkxrK69XTZ3tHVjqmyr7iWtKnszO3S296I2Y6psq+4lrSp7cPK0O/t7ent7OzquvhkdrHuuHAFH0elldI0ERz60BsKOaV1cnWwehwHtfC7ERL01o3xPlE8rAaXmC7wxEvei1x7mTOoqoaOqezM7dLb3ojZ19HVjqmyr7iWtKn/7dDb1PdblVsq0Nzc3Njd3l/c0mAdC8CdQ4pk5U2qq48PdZats2W6EqVxgGfjgo32gfRRAB8K98oC/2kq0Nzc1tjd3l/c3N1v3T3hLDU0v+2C7Mzt0tveiNne0dWOqbKvuJa0lk5m1yV8/OMVvAT5FYPCqOMHTgbX0dWOqbKvuJa0qezM7dLb3ojZ1twi2dne399Z7cvb3ojA+NzcItnRWKWVEx0Yz8y30tFz8tgXsqe5ov0Oq80vLbQxEL9ErCS9V1mV5RlgVjZqnVzgWuCtjAwZgFB4AaK3hccD7Mzt0tveiNnW0dWOqbKvuJa0qezfiI7syu3I29T3W5VbKtDc1NzL1RK54bBdhO5RF+vb98zGUJQT1SK7VnEoQm3U5X6zphb7jdfHPFQMr6vtX96p7V/fgX3e39zf39zc7dDb1N3tX9zX31/c3N0Gok3h8a7SBkr7HZr1ljaHHPbUi/F4d9Tepu/sATXW7dTb3ojZ287fiI7syu3I29T3W5x4o9RQZ+DgEK2KBTAyCAeqFU7ZwM7c3CLZ2O3e3Nwi7dPb3ojA0tz3W5VbKtDc3NbY3e2C7Mzt0tveiBl01m4Sv9ImaWEqBlmD9Taa0Cww0GblTbbbGSHQOEiNEEwVZ/gphRTPXgtapbBEYINu1z1FEys3HlOwtO3X29X229zY2Nre3u3Q29T3W5Vb6O/u6IfK0Ont7e7v6uzq6O/u6IcfJjuCzxzf3tzd3H7m7eTt0tveiMMx9kzYeuCS");
                        /// <summary>
                        /// Passed alongside the bytes and consumed by the helper in Data, so its
                        /// entries belong with this exact payload and key.
                        /// </summary>
                        private static int[] order = new int[] { 39, 16, 4, 12, 17, 22, 43, 20, 33, 40, 17, 43, 35, 26, 24, 40, 26, 32, 25, 31, 33, 40, 35, 29, 38, 34, 42, 32, 35, 36, 31, 39, 38, 37, 43, 40, 40, 42, 43, 40, 41, 41, 42, 43, 44 };
                        private static int key = 221;
                        public static readonly bool IsPopulated = true;
                        public static byte[] Data() {
                                if (IsPopulated == false)
                                        return null;
                                return Obfuscator.DeObfuscate(data, order, key);
                        }
                }
}
