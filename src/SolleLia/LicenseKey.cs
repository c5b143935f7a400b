// The licensing engine reads the product's public licence key from this assembly attribute. The real key is not part
// of this source and none is made here: the value is a placeholder that decodes to no key, so no licence verifies.
[assembly: DeployLX.Licensing.Limits.LicenseKey("none")]
