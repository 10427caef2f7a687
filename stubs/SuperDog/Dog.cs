// Stand-in for the SuperDog licence dongle API, written for this project: it is the device with
// no key attached. Login answers NoDog, no key file is read and GetInfo finds nothing.
using System;

namespace SuperDog
{
    public enum DogStatus
    {
        StatusOk,
        Ok,
        AlreadyLoggedIn,
        StatusOkAlternative,
        WarnShowDelete,
        NoDog,
        NoProtectionFeat,
        NoTimeLeft
    }

    public class DogFeature
    {
        public DogFeature(int featureId)
        {
            FeatureId = featureId;
        }

        public int FeatureId { get; }
    }

    public class DogFile
    {
        /// <summary>No key is attached, so nothing is read and the buffer keeps its bytes.</summary>
        public DogStatus Read(byte[] data, int offset, int count)
        {
            return DogStatus.NoDog;
        }

        public DogStatus Write(string data)
        {
            return DogStatus.NoDog;
        }
    }

    public class Dog : IDisposable
    {
        public Dog(DogFeature feature)
        {
            Feature = feature;
        }

        public DogFeature Feature { get; }

        public static string UpdateInfo => "update";

        public DogStatus Login(string vendorCode)
        {
            return DogStatus.NoDog;
        }

        public DogFile GetFile()
        {
            return new DogFile();
        }

        public DogFile GetFile(int fileId)
        {
            return new DogFile();
        }

        public DogStatus Decrypt(ref string data)
        {
            return DogStatus.NoDog;
        }

        public static DogStatus GetInfo(string scope, string format, string vendorCode, ref string info)
        {
            return DogStatus.NoDog;
        }

        public static DogStatus Update(string update, ref string acknowledge)
        {
            return DogStatus.NoDog;
        }

        public DogStatus Logout()
        {
            return DogStatus.NoDog;
        }

        public void Dispose()
        {
        }
    }
}
