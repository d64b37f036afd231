/*
 * Supplies a fixed byte array through Data(). A Base64 string is decoded into data when the class
 * is initialized. Each call to Data passes that array, the order table and the key to a static
 * helper and returns whatever array the helper produces. Data returns null instead when
 * IsPopulated is false.
 */
namespace UnityEngine.Purchasing.Security {
    public class AppleTangle {
        private static byte[] data = System.Convert.FromBase64String("lvgeT//1x7DmiKe+u+2lm7ygiK6w5og6uam+u+2lmLw6ubCIOrm8iMf5ECBBaXLeJJzTqWgbA1yjknun/can9NPoLvkxfMzas6g7+T+LMjk4rJNo0f8szrFGTNM1lvgeT//1xwZMyyNWaty3c8H3jGAahkHAR9NwjiH0lcAPVTQjZEvPI0rOas+I93nM0d7R29nM3ZjawZjZ1sGYyNnKzDq5uL6xkj7wPk/b3L25iDlKiJK+sJO+ub29v7q5rqbQzMzIy4KXl8/xYM4ni6zdGc8scZW6u7m4uRs6udHe0dvZzNHX1pj5zczQ18rRzMGJnFpTaQ/IZ7f9WZ9ySdXAVV8Nr6+9uLs6ube4iDq5sro6ubm4XCkRsXjbi89Pgr+U7lNit5m2YgLLofcNmNfemMzQ3ZjM0N3WmNnIyNTR29m+u+2ltryuvKyTaNH/LM6xRkzTNRBkxpqNcp1tYbdu02wanJupTxkUroisvrvtvLurtfnIyNTdmOrX18y/VMWBOzPrmGuAfAkHIvey00eTRAmI4FTivIo00As3pWbdy0ff5t0EyNTdmOrX18yY+/mIpq+1iI6IjIoNghVMt7a4KrMJma6WzG2EtWParouO4ojaibOIsb677by+q7rt64mr1tyY29fW3NHM0dfWy5jX3pjNy93BmNnLy83V3cuY2dvb3cjM2dbb3bW+sZI+8D5Ptbm5vb24uzq5ubjk3I2brfOt4aULLE9OJCZ36AJ54OiY+/mIOrmaiLW+sZI+8D5Ptbm5ub6It7677aWrublHvL2Iu7m5R4ilpz07PaMhhf+PShEj+DaUbAkoqmDU3Zjx1tuWiZ6InL677byzq6X5yLclhUuT8ZCicEZ2DQG2YeakbnOF3zewDJhPcxSUmNfIDoe5iDQP+3fhH72xxK/47qmmzGsPM5uD/xtt14ipvrvtvLKrsvnIyNTdmPHW25aJD6MFK/qcqpJ/t6UO9STm23DzOK+8vqu67euJq4ipvrvtvLKrsvnIyDOhMWZB89RNvxOaiLpQoIZA6LFrjYqJjIiLjuKvtYuNiIqIgYqJjIg3yznYfqPjsZcqCkD88EjYgCatTZeIOXu+sJO+ub29v7q6iDkOojkLz8+W2cjI1N2W29fVl9nIyNTd29mSPvA+T7W5ub29uIjaibOIsb677S0mwrQc/zPjbK6Pi3N8t/V2rNFphZ7fmDKL0k+1OndmUxuXQevS49za1N2Yy8zZ1tzZytyYzN3K1cuY2Z6InL677byzq6X5yMjU3Zj73crMExvJKv/r7XkXl/kLQENbyHVeG/RxocpN5bZtx+cjSp27Au039eW1SWGOx3k/7WEfIQGK+kNgbckmxhnq6t3U0dnW292Y19aYzNDRy5jb3crM0NfK0czBia6IrL677by7q7X5yJSY293KzNHe0dvZzN2YyNfU0dvBwog6uc6Itr677aW3ublHvLy7urnK2dvM0dvdmMvM2czd1d3WzMuWiMjU3Zj73crM0d7R29nM0dfWmPnNiDq8A4g6uxsYu7q5urq5uoi1vrGnKWOm/+hTvVXmwTyVU44a7/TtVJjZ1tyY293KzNHe0dvZzNHX1pjI6BIybWJcRGixv48Izc2Z");
        /// <summary>
        /// order and key are passed to the helper unchanged alongside data; they are its only other
        /// inputs.
        /// </summary>
        private static int[] order = new int[] { 31,33,17,25,32,50,48,39,34,35,27,11,53,14,57,41,30,54,53,51,26,48,23,34,43,40,47,47,57,29,49,40,34,48,52,35,59,54,49,39,55,54,59,48,53,56,59,47,48,51,58,51,58,53,57,59,58,59,59,59,60 };
        private static int key = 184;

        public static readonly bool IsPopulated = true;

        /// <summary>
        /// Each call runs the helper again; no result is cached here.
        /// </summary>
        public static byte[] Data() {
        	if (IsPopulated == false)
        		return null;
            return Obfuscator.DeObfuscate(data, order, key);
        }
    }
}
